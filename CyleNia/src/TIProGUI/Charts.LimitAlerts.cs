/*
 * Draws and removes annotations on the chart and sends the current symbol's limit alerts to the
 * browser chart. Limit alerts are read from GuiEnvironment.LimitAlerts and drawn as horizontal
 * lines colored by status. They are also sent as view models through _chartJSBridgeExcuteScript,
 * with updates moved onto the UI thread first. User-drawn trend lines, arrows and text are cached
 * with a time instead of an X position; on restore that time is turned back into X by linear
 * interpolation over the price series points, so each drawing lands on its bar after the X axis
 * changes. The rest handles context-menu toggles for orders, executions, smart risk levels,
 * borders, theme and the browser interface, and holds the selected style settings.
 */
using CefSharp;
using CefSharp.WinForms;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Win32;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using CyleNia.TIProGUI.LimitAlerts;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI {
    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel {
        #region StudiesAndText
        // The annotations a user draws on a given chart are saved, so they come
        // back when the chart is opened again.

        void SaveTextAnnotationCache() {
            // Loops over a snapshot of chart1.Annotations and keeps only those tagged with
            // _userAnnotationTag, so alert lines and other system annotations are never cached.
            // Each text annotation's X is turned into a time with GetStartTime before caching.
            // RestoreAnnotation later turns that time back into X with GetCurrentXValue.
            foreach (Annotation annotation in chart1.Annotations.ToList()) {
                if (annotation.Tag == null || annotation.Tag.ToString() != _userAnnotationTag)
                    continue;
                // Only text annotations are re-cached here. Other user annotation types are
                // skipped by this cast.
                TITextAnnotation textAnnotation = annotation as TITextAnnotation;
                if (textAnnotation != null)
                    textAnnotation.UpdateCache(textAnnotation, GetStartTime(textAnnotation.X));
            }
        }
        #endregion

        #region LimitAlerts

        /// <summary>
        /// Passes updateSingle false for each alert so the browser list is not rebuilt once per
        /// alert. A single UpdateBrowserLimitAlerts call after the loop sends the whole list.
        /// </summary>
        void AddLimitAlertAnnotations() {
            foreach (LimitAlert limitAlert in GetLimitAlerts(_symbol)) {
                AddOrUpdateLimitAlertAnnotation(limitAlert, false);
            }
            UpdateBrowserLimitAlerts();
        }

        /// <summary>
        /// Rebuilds the complete list for _symbol on every call instead of sending a change. An
        /// empty list is still sent when the bridge exists, so the browser can drop alerts that are
        /// gone.
        /// </summary>
        void UpdateBrowserLimitAlerts() {
            List<LimitAlert> limitAlerts = GetLimitAlerts(_symbol);
            List<LimitAlertViewModel> limitAlertViewModels = new List<LimitAlertViewModel>();
            foreach (LimitAlert limitAlert in limitAlerts) {
                // Color and ImageAnnotationName come from the same status mapping as the WinForms
                // line, so both charts show the same state.
                limitAlertViewModels.Add(new LimitAlertViewModel {
                    Id = limitAlert.Id,
                    Price = limitAlert.Price,
                    Color = GetAnnotationColor(limitAlert),
                    Tooltip = limitAlert.ToFriendlyString(),
                    ImageAnnotationName = GetPriceAlertNamedImage(limitAlert)
                });
            }
            // Nothing is sent while _chartJSBridgeExcuteScript is null. The next call after it is
            // set sends the full current list.
            if (_chartJSBridgeExcuteScript != null && limitAlertViewModels != null) {
                _chartJSBridgeExcuteScript.ExecuteLimitAlertUpdate(limitAlertViewModels);
            }
        }

        /// <summary>
        /// Can be called from any thread: the body runs through MiscHelper.BeginInvokeIfRequired,
        /// so the chart is only touched on the UI thread, and the work may run after this method
        /// returns. With updateSingle true (the default) the browser list is refreshed too.
        /// AddLimitAlertAnnotations passes false and refreshes once itself.
        /// </summary>
        public void AddOrUpdateLimitAlertAnnotation(LimitAlert limitAlert, bool updateSingle = true) {
            MiscHelper.BeginInvokeIfRequired(this, () => {
                // The browser refresh happens before the check below, so the browser is updated
                // even when the WinForms line is left alone.
                if (updateSingle) {
                    UpdateBrowserLimitAlerts();
                }
                // While _limitAlertChanging is set and _limitAlertChangingId names this alert, the
                // WinForms annotation is not recolored or re-added. An empty _limitAlertChangingId
                // never matches.
                if(_limitAlertChanging && !_limitAlertChangingId.Equals("") && limitAlert.Id.Equals(_limitAlertChangingId)) {
                    return;
                }

                // Needs a drawn chart, since axes and annotations exist only then. Otherwise the
                // request is only logged and dropped, and nothing retries it here.
                if (_chartDrawn == true) {
                    // An existing line with the same Id gets its LineColor changed only when it
                    // differs, so a status change such as WORKING to TRIGGERED recolors it in
                    // place.
                    Annotation existingLimitAlert = GetAnnotation(limitAlert);
                    if (existingLimitAlert != null) {
                        Color annotationColor = GetAnnotationColor(limitAlert);
                        if (existingLimitAlert.LineColor != annotationColor) {
                            existingLimitAlert.LineColor = annotationColor;
                        }
                    }

                    // Runs whether or not a line with this Id was found. The alert's Id, tooltip
                    // text and the alert object itself are passed in, and the tag "limitalert"
                    // keeps it out of the user-annotation cache filtered by _userAnnotationTag.
                    AddHorizontalLineAnnotation(
                        limitAlert.Price,
                        GetAnnotationColor(limitAlert),
                        false,
                        limitAlert.Id,
                        "limitalert",
                        1,
                        ChartDashStyle.Solid,
                        true,
                        limitAlert.ToFriendlyString(),
                        limitAlert);
                    // Re-arranges the right-axis labels after each change, because a new price
                    // label can overlap others.
                    ArrangeYAxisLabels();
                } else {
                    GuiEnvironment.LogMessage($"[AddOrUpdateLimitAlertAnnotation] Tried to add limitalertannotation but _chartDrawn is false for {limitAlert.Symbol} at {limitAlert.Price}");
                }
            });
        }

        /// <summary>
        /// Matches by Id among TIHorizontalLineAnnotation instances only, and returns the first
        /// when several share the Id. It returns null when chart1 is missing or nothing matches.
        /// </summary>
        Annotation GetAnnotation(LimitAlert limitAlert) {
            if (chart1 == null) {
                return null;
            }

            List<TIHorizontalLineAnnotation> annotations = chart1.Annotations
                .ToList()
                .OfType<TIHorizontalLineAnnotation>()
                .Where(x => x.Id == limitAlert.Id)
                .ToList();
            if (!annotations.Any()) {
                return null;
            }

            return annotations.First();
        }

        /// <summary>
        /// The two sides fall back to different defaults ("" for the annotation, "-" for rowData).
        /// When both lack idField, their values differ and the pair does not match.
        /// </summary>
        Annotation GetAnnotation(RowData rowData, string idField) {
            if (chart1 == null) {
                return null;
            }

            List<RowDataHorizontalLineAnnotation> annotations = chart1.Annotations
                .ToList()
                .OfType<RowDataHorizontalLineAnnotation>()
                .Where(x => x.RowData.GetAsString(idField, "") == rowData.GetAsString(idField, "-"))
                .ToList();
            if (!annotations.Any()) {
                return null;
            }

            return annotations.First();
        }

        /// <summary>
        /// Exact, case-sensitive match on the annotation Name. Returns the first match or null.
        /// </summary>
        Annotation GetAnnotation(string name) {
            if (chart1 == null) {
                return null;
            }

            List<Annotation> annotations = chart1.Annotations
               .Where(x => x.Name == name)
               .ToList();
            if (!annotations.Any()) {
                return null;
            }

            return annotations.First();
        }

        /// <summary>
        /// Substring match, so one prefix can collect a whole family of annotations. Returns an
        /// empty list, not null, when chart1 is missing.
        /// </summary>
        List<Annotation> GetAnnotations(string toMatch) {
            if (chart1 == null) {
                return new List<Annotation>();
            }

            return chart1.Annotations
               .Where(x => x.Name.Contains(toMatch))
               .ToList();
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvokeIfRequired. The browser list is rebuilt from
        /// GuiEnvironment.LimitAlerts, so the alert must already be gone from there for the browser
        /// to drop it.
        /// </summary>
        public void RemovedLimitAlertAnnotation(string id) {
            MiscHelper.BeginInvokeIfRequired(this, () => {
                UpdateBrowserLimitAlerts();
                // Iterates a ToList snapshot so annotations can be removed from chart1.Annotations
                // inside the loop. There is no break, so every user annotation with this id is
                // removed.
                foreach (Annotation annotation in chart1.Annotations.ToList()) {
                    IUserAnnotation userAnnotation = annotation as IUserAnnotation;
                    if (userAnnotation == null)
                        continue;
                    if (userAnnotation.GetId() == id) {
                        chart1.Annotations.Remove(annotation);
                        // A horizontal line may own a separate label and a right-edge annotation.
                        // These are removed alongside it so no orphaned price tag stays on the
                        // chart.
                        TIHorizontalLineAnnotation tiLineAnnotation = annotation as TIHorizontalLineAnnotation;
                        if (tiLineAnnotation != null && tiLineAnnotation.LabelAnnotation != null) {
                            chart1.Annotations.Remove(tiLineAnnotation.LabelAnnotation);
                        }
                        if (tiLineAnnotation != null && tiLineAnnotation.RightEdgeAnnotation != null) {
                            chart1.Annotations.Remove(tiLineAnnotation.RightEdgeAnnotation);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Maps Status to a line color with exact, case-sensitive comparisons. EXPIRED, TRIGGERED
        /// and INVALIDATED each get their own color, and any other status, including null, keeps
        /// the default.
        /// </summary>
        Color GetAnnotationColor (LimitAlert limitAlert) {
            Color color = Color.FromArgb(64, 114, 232);
            if (limitAlert.Status == "EXPIRED") {
                color = Color.FromArgb(176, 64, 190);
            } else if (limitAlert.Status == "TRIGGERED") {
                color = Color.FromArgb(0, 255, 0);
            } else if (limitAlert.Status == "INVALIDATED") {
                color = Color.FromArgb(255, 0, 0);
            }
            return color;
        }

        /// <summary>
        /// Uses the same status branches as GetAnnotationColor and falls back to WORKING. The two
        /// methods need to change together so the browser image and the line color agree.
        /// </summary>
        string GetPriceAlertNamedImage(LimitAlert limitAlert) {
            string imageAnnotationName = "WORKING";
            if (limitAlert.Status == "EXPIRED") {
                imageAnnotationName = "EXPIRED";
            } else if (limitAlert.Status == "TRIGGERED") {
                imageAnnotationName = "TRIGGERED";
            } else if (limitAlert.Status == "INVALIDATED") {
                imageAnnotationName = "INVALIDATED";
            }
            return imageAnnotationName;
        }

        /// <summary>
        /// Copies GuiEnvironment.LimitAlerts with ToList before filtering, so a change to the
        /// shared list during the scan does not affect this loop. The symbol match is exact.
        /// Returns an empty list when nothing matches.
        /// </summary>
        List<LimitAlert> GetLimitAlerts(string symbol) {
            List<LimitAlert> limitAlerts = new List<LimitAlert>();
            if (GuiEnvironment.LimitAlerts.Count > 0) {
                foreach (LimitAlert limitAlert in GuiEnvironment.LimitAlerts.ToList()) {
                    if (limitAlert.Symbol == symbol) {
                        limitAlerts.Add(limitAlert);
                    }
                }
            }
            return limitAlerts;
        }

        #endregion

        /// <summary>
        /// Rebuilds one cached user annotation with cache set to false, so restoring does not write
        /// the same entry back. Trend lines, arrows and text store a time, turned into the current
        /// X with GetCurrentXValue. Horizontal lines need only the price Y.
        /// </summary>
        void RestoreAnnotation(CacheableAnnotation annotation) {
            switch(annotation.AnnotationType) {
                case AnnotationType.HorizontalLine:
                    // An entry with this Id is deleted from the cache for _symbol and not drawn.
                    if(annotation.Id == "ChartPriorDayCloseAnnotation") {
                        GuiEnvironment.ChartAnnotationCache.RemoveAnnotation(annotation.Id, _symbol);
                        break;
                    }

                    // Restored horizontal lines keep their cached Id and get _userAnnotationTag,
                    // so they can be removed and re-cached like newly drawn ones.
                    AddHorizontalLineAnnotation(annotation.Y, annotation.Color, false, annotation.Id, _userAnnotationTag, annotation.LineWidth);
                    break;
                case AnnotationType.Trendline:
                    AddTrendLineAnnotation(GetCurrentXValue(annotation.StartTime), annotation.Y, annotation.Width, annotation.Height, annotation.Color, false, annotation.Id);
                    break;
                case AnnotationType.Arrow:
                    AddArrowAnnotation(GetCurrentXValue(annotation.StartTime), annotation.Y, annotation.Width, annotation.Height, annotation.Color, false, annotation.Id);
                    break;
                case AnnotationType.Text:
                    AddUserTextAnnotation(GetCurrentXValue(annotation.StartTime), annotation.Y, annotation.Width, annotation.Height, annotation.Color, annotation.Text, false, annotation.Id);
                    break;
                // Unknown types are ignored and stay in the cache.
                default:
                    break;
            }
        }

        /// <summary>
        /// Turns a stored time into an X position by linear interpolation between the two
        /// neighbouring points of _priceSeries. Example: points at times 100 and 200 with X 1 and
        /// 2, and startTime 150: the first point fails the test, the second passes, factor
        /// (150-100)/(200-100)=0.5, giving X 1.5. Returns 0 when the series has no points.
        /// </summary>
        double GetCurrentXValue(double startTime) {
            double xValue = 0;
            if (_priceSeries.HasPoints()) {
                TIDataPoint lastPoint = null;
                List<TIDataPoint> allPoints = new List<TIDataPoint>();
                // The forward pass stops at the first point whose time is at or after startTime.
                foreach (TIDataPoint tidataPoint in _priceSeries.Points.OfType<TIDataPoint>().ToList()) {
                    double tidataPointTime = tidataPoint.StartTimeT;
                    if (startTime <= tidataPointTime) {
                        // This branch does not break. When startTime is before the first point,
                        // the next point overwrites the value by extrapolating from the first two.
                        // With the points above and startTime 50: factor (50-100)/100=-0.5, giving
                        // X 0.5. With only one point, that point's X stays.
                        if (lastPoint == null) {
                            //startTime was behind to the left, so just set it to the earliest X
                            xValue = tidataPoint.XValue;
                        } else {
                            //Need to find the change in X over the change in time
                            double lastTime = lastPoint.StartTimeT;
                            double currentTime = tidataPoint.StartTimeT;
                            double timeFactorDelta = (startTime - lastTime) / (currentTime - lastTime);
                            
                            double lastX = lastPoint.XValue;
                            
                            double xValueDelta = (tidataPoint.XValue - lastX) * timeFactorDelta;
                            xValue = lastX + xValueDelta;
                            break;
                        }
                    }
                    lastPoint = tidataPoint;
                    allPoints.Add(tidataPoint);
                }

                // A result of exactly 0 counts as not found. This happens when startTime is after
                // every point; the reverse pass then scans from the newest point backwards.
                if(xValue == 0 && allPoints.Count > 0) {
                    //we didn't find anything that was earlier, so startTime must be outside to the right. This happens occasionally with intraday
                    lastPoint = null;
                    allPoints.Reverse();
                    foreach(TIDataPoint tidataPoint in allPoints) {
                        double tidataPointTime = tidataPoint.StartTimeT;
                        // This is the mirror of the forward pass. Example: newest point time 200
                        // at X 2, previous time 100 at X 1, startTime 250: factor
                        // (200-250)/(200-100)=-0.5, delta (1-2)*-0.5=0.5, giving X 2.5, so it
                        // extrapolates past the right edge.
                        if(startTime >= tidataPointTime) {
                            if (lastPoint == null) {
                                //startTime was behind to the right, so just set it to the latest X
                                xValue = tidataPoint.XValue;
                            } else {
                                //Need to find the change in X over the change in time
                                double lastTime = lastPoint.StartTimeT;
                                double currentTime = tidataPoint.StartTimeT;
                                double timeFactorDelta = (lastTime - startTime)/(lastTime - currentTime);

                                double lastX = lastPoint.XValue;

                                double xValueDelta = (tidataPoint.XValue - lastX) * timeFactorDelta;
                                xValue = lastX + xValueDelta;
                                break;
                            }
                        }
                        lastPoint = tidataPoint;
                    }
                }
            }
            return xValue;
        }

        //Meant for wierd case handling for oddly shaped intraday charts
        double GetCurrentXValueFromInitialDataPoints(double startTime) {
            // Uses the same forward and reverse interpolation as GetCurrentXValue, but over
            // _initialTIDataPoints instead of the live series points. Returns 0 when that list has
            // no entries.
            double xValue = 0;
            if(_initialTIDataPoints.HasAny()) {
                TIDataPoint lastPoint = null;
                List<TIDataPoint> allPoints = new List<TIDataPoint>();
                foreach (TIDataPoint tidataPoint in _initialTIDataPoints) {
                    double tidataPointTime = tidataPoint.StartTimeT;
                    if (startTime <= tidataPointTime) {
                        if (lastPoint == null) {
                            //startTime was behind to the left, so just set it to the earliest X
                            xValue = tidataPoint.XValue;
                        } else {
                            //Need to find the change in X over the change in time
                            double lastTime = lastPoint.StartTimeT;
                            double currentTime = tidataPoint.StartTimeT;
                            double timeFactorDelta = (startTime - lastTime) / (currentTime - lastTime);
                            
                            double lastX = lastPoint.XValue;
                            
                            double xValueDelta = (tidataPoint.XValue - lastX) * timeFactorDelta;
                            xValue = lastX + xValueDelta;
                            break;
                        }
                    }
                    lastPoint = tidataPoint;
                    allPoints.Add(tidataPoint);
                }

                // As in GetCurrentXValue, 0 means no point at or after startTime, so the
                // newest-first pass extrapolates to the right.
                if (xValue == 0 && allPoints.Count > 0) {
                    //we didn't find anything that was earlier, so startTime must be outside to the right. This happens occasionally with intraday
                    lastPoint = null;
                    allPoints.Reverse();
                    foreach(TIDataPoint tidataPoint in allPoints) {
                        double tidataPointTime = tidataPoint.StartTimeT;
                        if (startTime >= tidataPointTime) {
                            if (lastPoint == null) {
                                //startTime was behind to the right, so just set it to the latest X
                                xValue = tidataPoint.XValue;
                            } else {
                                //Need to find the change in X over the change in time
                                double lastTime = lastPoint.StartTimeT;
                                double currentTime = tidataPoint.StartTimeT;
                                double timeFactorDelta = (lastTime - startTime) / (lastTime - currentTime);

                                double lastX = lastPoint.XValue;

                                double xValueDelta = (tidataPoint.XValue - lastX) * timeFactorDelta;
                                xValue = lastX + xValueDelta;
                                break;
                            }
                        }
                        lastPoint = tidataPoint;
                    }
                }
            }
            return xValue;
        }

        /// <summary>
        /// This is the inverse of GetCurrentXValue: it interpolates a time from an X position over
        /// the _priceSeries points. Example: points at X 1 and 2 with times 100 and 200, and x
        /// 1.25: factor 0.25, giving time 125. Before the first point it extrapolates from the
        /// first two points, and with none it returns 0.
        /// </summary>
        double GetStartTime(double x) {
            double startTime = 0;
            if (_priceSeries.HasPoints()) {
                TIDataPoint lastPoint = null;
                List<TIDataPoint> allPoints = new List<TIDataPoint>();
                foreach (TIDataPoint tidataPoint in _priceSeries.Points.OfType<TIDataPoint>().ToList()) {
                    if (x <= tidataPoint.XValue) {
                        if (lastPoint == null) {
                            //x was behind to the left, so just set it to the earliest time
                            startTime = tidataPoint.StartTimeT;
                        } else {
                            //Need to find the change in time over the change in X
                            double lastX = lastPoint.XValue;
                            double currentX = tidataPoint.XValue;
                            double timeFactorDelta = (x - lastX) / (currentX - lastX);

                            double lastTime = lastPoint.StartTimeT;

                            double xValueDelta = (tidataPoint.StartTimeT - lastTime) * timeFactorDelta;
                            startTime = lastTime + xValueDelta;
                            break;
                        }
                    }
                    lastPoint = tidataPoint;
                    allPoints.Add(tidataPoint);
                }

                // A time of 0 means x is right of every point. The reverse pass extrapolates from
                // the two newest points, for example x 2.5 with the points above gives 250.
                if (startTime == 0 && allPoints.Count > 0) {
                    //we didn't find anything that was later, so x must be outside to the right. This happens occasionally with intraday
                    lastPoint = null;
                    allPoints.Reverse();
                    foreach (TIDataPoint tidataPoint in allPoints) {
                        if (x >= tidataPoint.XValue) {
                            if (lastPoint == null) {
                                //x was behind to the right, so just set it to the latest time
                                startTime = tidataPoint.StartTimeT;
                            } else {
                                //Need to find the change in time over the change in X
                                double lastX = lastPoint.XValue;
                                double currentX = tidataPoint.XValue;
                                double timeFactorDelta = (lastX - x) / (lastX - currentX);

                                double lastTime = lastPoint.StartTimeT;

                                double xValueDelta = (tidataPoint.StartTimeT - lastTime) * timeFactorDelta;
                                startTime = lastTime + xValueDelta;
                                break;
                            }
                        }
                        lastPoint = tidataPoint;
                    }
                }
            }
            return startTime;
        }

        /// <summary>
        /// Uses the same X-to-time interpolation as GetStartTime, but over _initialTIDataPoints. It
        /// keeps the same 0-means-not-found rule that starts the reverse pass.
        /// </summary>
        double GetStartTimeFromInitialsDataPoints(double x) {
            double startTime = 0;
            if(_initialTIDataPoints.HasAny()) {
                TIDataPoint lastPoint = null;
                List<TIDataPoint> allPoints = new List<TIDataPoint>();
                foreach (TIDataPoint tidataPoint in _initialTIDataPoints) {
                    if (x <= tidataPoint.XValue) {
                        if (lastPoint == null) {
                            //x was behind to the left, so just set it to the earliest time
                            startTime = tidataPoint.StartTimeT;
                        } else {
                            //Need to find the change in time over the change in X
                            double lastX = lastPoint.XValue;
                            double currentX = tidataPoint.XValue;
                            double timeFactorDelta = (x - lastX) / (currentX - lastX);

                            double lastTime = lastPoint.StartTimeT;

                            double xValueDelta = (tidataPoint.StartTimeT - lastTime) * timeFactorDelta;
                            startTime = lastTime + xValueDelta;
                            break;
                        }
                    }
                    lastPoint = tidataPoint;
                    allPoints.Add(tidataPoint);
                }

                if (startTime == 0 && allPoints.Count > 0) {
                    //we didn't find anything that was later, so x must be outside to the right. This happens occasionally with intraday
                    lastPoint = null;
                    allPoints.Reverse();
                    foreach (TIDataPoint tidataPoint in allPoints) {
                        if (x >= tidataPoint.XValue) {
                            if (lastPoint == null) {
                                //x was behind to the right, so just set it to the latest time
                                startTime = tidataPoint.StartTimeT;
                            } else {
                                //Need to find the change in time over the change in X
                                double lastX = lastPoint.XValue;
                                double currentX = tidataPoint.XValue;
                                double timeFactorDelta = (lastX - x) / (lastX - currentX);

                                double lastTime = lastPoint.StartTimeT;

                                double xValueDelta = (tidataPoint.StartTimeT - lastTime) * timeFactorDelta;
                                startTime = lastTime + xValueDelta;
                                break;
                            }
                        }
                        lastPoint = tidataPoint;
                    }
                }
            }
            return startTime;
        }

        /// <summary>
        /// Returns "" for annotations that are not IUserAnnotation. That value never matches a real
        /// id such as a GUID.
        /// </summary>
        string GetAnnotationId(Annotation annotation) {
            if (annotation is IUserAnnotation){
                return ((IUserAnnotation)annotation).GetId();
            }
            return "";
        }

        /// <summary>
        /// Places the line on the secondary Y axis AxisY2, the same axis the alert lines' prices
        /// are compared against. The Width and Height are in axis units because
        /// IsSizeAlwaysRelative is false. With cache true the start is stored as a time via
        /// GetStartTime. Callers restoring from the cache pass false and an existing id.
        /// </summary>
        void AddTrendLineAnnotation(double x, double y, double width, double height, Color color, bool cache = true, string id = "") {
            TILineAnnotation trendLineAnnot = new TILineAnnotation();
            trendLineAnnot.LineColor = color;
            trendLineAnnot.LineDashStyle = ChartDashStyle.Solid;
            trendLineAnnot.IsSizeAlwaysRelative = false;
            trendLineAnnot.X = x;
            trendLineAnnot.Y = y;
            trendLineAnnot.Width = width;
            trendLineAnnot.Height = height;
            trendLineAnnot.AxisX = _chartArea.AxisX;
            trendLineAnnot.AxisY = _chartArea.AxisY2;
            trendLineAnnot.AllowAnchorMoving = false;
            trendLineAnnot.AllowMoving = true;
            trendLineAnnot.AllowResizing = true;
            trendLineAnnot.AllowSelecting = true;
            trendLineAnnot.AllowTextEditing = false;
            trendLineAnnot.Symbol = _symbol;
            trendLineAnnot.ChartTimeframe = ChartTimeframe;
            trendLineAnnot.ClipToChartArea = _chartArea.Name;
            // An empty id means a new drawing, so a fresh GUID gives it a stable key for the cache
            // and for removal.
            if (id == "") {
                trendLineAnnot.Id = Guid.NewGuid().ToString();
            } else {
                trendLineAnnot.Id = id;
            }
            // The tag marks it as user-drawn, which the cache and removal filters rely on.
            trendLineAnnot.Tag = _userAnnotationTag;
            chart1.Annotations.Add(trendLineAnnot);
            if (cache) {
                trendLineAnnot.Cache(trendLineAnnot, GetStartTime(x));
            }
        }

        /// <summary>
        /// Gives a default height of a quarter of the AxisY2 range, pointing away from the nearer
        /// edge. Example: axis 10 to 20 and y 18: (18-10)/10=0.8 is above 0.5, so the height is
        /// -2.5 and the shape extends downward. A y of 12 gives +2.5.
        /// </summary>
        double GetTrendLineHeight(double y, double threshold = 0.5) {
           
            var span = _chartArea.AxisY2.Maximum - _chartArea.AxisY2.Minimum;
            if ((y - _chartArea.AxisY2.Minimum) / (span) > threshold) {
                //if the y is sufficiently above the threshold, return the negative of the span
                return -span * 0.25;
            } else {
                //if the y is not sufficiently above the threshold, the rectangle should probably be redrawn in the positive direction
                return span * 0.25;
            }
        }

        /// <summary>
        /// Works like GetTrendLineHeight on the X axis, scaled by modifier. Example: axis 0 to 100,
        /// x 80 and modifier 2: 0.8 is above 0.5, so the width is -100*0.25*2 = -50, reaching left.
        /// </summary>
        double GetTrendLineWidth(double x, double modifier, double threshold = 0.5) {
            var span = _chartArea.AxisX.Maximum - _chartArea.AxisX.Minimum;
            if ((x - _chartArea.AxisX.Minimum) / (span) > threshold) {
                //if the x is sufficiently above the threshold, return the negative of the span
                return -span * 0.25 * modifier;
            } else {
                //if the x is not sufficiently above the threshold, the rectangle should probably be redrawn in the positive direction
                return span * 0.25 * modifier;
            }
        }

        /// <summary>
        /// Same setup as AddTrendLineAnnotation, with BackColor also set so the arrow head is
        /// filled. The Id is set after the arrow is added to chart1.Annotations but before it is
        /// cached.
        /// </summary>
        void AddArrowAnnotation(double x, double y, double width, double height, Color color, bool cache = true, string id = "") {
            TIArrowAnnotation arrowAnnot = new TIArrowAnnotation();
            arrowAnnot.LineColor = color;
            arrowAnnot.BackColor = color;
            arrowAnnot.LineDashStyle = ChartDashStyle.Solid;
            arrowAnnot.ArrowSize = 4;
            arrowAnnot.IsSizeAlwaysRelative = false;
            arrowAnnot.X = x;
            arrowAnnot.Y = y;
            arrowAnnot.Width = width;
            arrowAnnot.Height = height;
            arrowAnnot.AxisX = _chartArea.AxisX;
            arrowAnnot.AxisY = _chartArea.AxisY2;
            arrowAnnot.AllowAnchorMoving = false;
            arrowAnnot.AllowMoving = true;
            arrowAnnot.AllowResizing = true;
            arrowAnnot.AllowSelecting = true;
            arrowAnnot.AllowTextEditing = false;
            arrowAnnot.ClipToChartArea = _chartArea.Name;
            arrowAnnot.Tag = _userAnnotationTag;
            arrowAnnot.Symbol = _symbol;
            arrowAnnot.ChartTimeframe = ChartTimeframe;
            chart1.Annotations.Add(arrowAnnot);
            if (id == "") {
                arrowAnnot.Id = Guid.NewGuid().ToString();
            } else {
                arrowAnnot.Id = id;
            }
            if (cache) {
                arrowAnnot.Cache(arrowAnnot, GetStartTime(x));
            }
        }

        private void _toolStripMenuItemSmallBorders_Click(object sender, EventArgs e) {
            // Reads the new Checked state, then applies it to the form border.
            _useSmallBorders = _toolStripMenuItemSmallBorders.Checked;
            SetSmallBorders();
        }

        private void _toolStripMenuItemShowBarDescription_Click(object sender, EventArgs e) {
            _showBarDescription = _toolStripMenuItemShowBarDescription.Checked;
            SizeBarDescription();
        }
        private void _toolStripMenuItemShowWatermark_Click(object sender, EventArgs e) {
            // Invalidate repaints the WinForms chart, and UpdateBrowserChartStyles passes the new
            // setting to the browser chart.
            _showWatermark = _toolStripMenuItemShowWatermark.Checked;
            chart1.Invalidate();
            UpdateBrowserChartStyles();
        }
        private void _toolStripMenuItemShowAiTrades_Click(object sender, EventArgs e) {
            _showAiTrades = _toolStripMenuItemShowAiTrades.Checked;
            // The data is reset and the chart redrawn, so the change needs a full redraw instead
            // of an annotation update.
            ResetData();
            UpdateContextMenuState();
            DisplayChart();
        }

        private void _toolStripMenuItemShowOrders_Click(object sender, EventArgs e) {
            // Makes the Show Orders submenu behave as a single choice. All items are cleared, then
            // the clicked item gets back its own new state.
            bool menuChecked = ((ToolStripMenuItem)sender).Checked;
            // Reset checks to unchecked
            foreach (object menuItem in _toolStripMenuItemShowOrders.DropDownItems) {
                ((ToolStripMenuItem)menuItem).Checked = false;
            }
            // Restore check on clicked item
            ((ToolStripMenuItem)sender).Checked = menuChecked;

            // Clicking the parent item itself to turn it on selects All as the default mode.
            if (sender == _toolStripMenuItemShowOrders && menuChecked) {
                _toolStripMenuItemShowOrdersAll.Checked = menuChecked;
            }
            // Checking any sub-item also checks the parent. Unchecking a sub-item leaves the
            // parent as it was.
            if (menuChecked) {
                _toolStripMenuItemShowOrders.Checked = menuChecked;
            }
            _showOrders = _toolStripMenuItemShowOrders.Checked;
            // The mode is picked in priority order: None when the parent is off, then All, Live,
            // Today, and MostRecent when no listed sub-item is checked.
            _showOrdersMode =
                !_toolStripMenuItemShowOrders.Checked ? ShowOrdersMode.None :
                _toolStripMenuItemShowOrdersAll.Checked ? ShowOrdersMode.All :
                _toolStripMenuItemShowOrdersLive.Checked ? ShowOrdersMode.Live :
                _toolStripMenuItemShowOrdersToday.Checked ? ShowOrdersMode.Today :
                ShowOrdersMode.MostRecent;

            ResetData();
            DisplayChart();
            UpdateContextMenuState();
        }
        private void _toolStripMenuItemShowIndicators_Click(object sender, EventArgs e) {
            _showIndicatorsInMainChartArea = _toolStripMenuItemShowIndicators.Checked;
            ShowIndicatorsInMainChartArea(_showIndicatorsInMainChartArea);
        }
        private void _toolStripMenuItemShowExecutions_Click(object sender, EventArgs e) {
            _showExecutions = _toolStripMenuItemShowExecutions.Checked;
            ShowExecutions(_showExecutions);
        }
        /// <summary>
        /// Draws executions from a snapshot of GuiEnvironment.CurrentExecutions filtered to
        /// _symbol, and skips drawing when there are none. Turning it off deletes the execution
        /// annotations.
        /// </summary>
        void ShowExecutions(bool showExecutions) {
            if (showExecutions) {
                List<RowData> copy = GuiEnvironment.CurrentExecutions.ToList().Where(x => x.GetSymbol() == _symbol).ToList();
                if (copy.Count > 0)
                    DrawExecutions(copy);
            }
            else
                DeleteExecutionAnnotations();

            chart1.Invalidate();
        }
        private void _toolStripMenuItemShowSmartRiskLevels_Click(object sender, EventArgs e) {
            // _showSmartRiskLevelsHist mirrors the new choice so it is kept alongside the live
            // flag.
            _showSmartRiskLevels = _toolStripMenuItemShowSmartRiskLevels.Checked;
            _showSmartRiskLevelsHist = _showSmartRiskLevels;
            ShowSmartRiskLevels(_showSmartRiskLevels);
            contextMenuStrip1.Close();
        }
        /// <summary>
        /// The swing exit is drawn only when it is positive and the timeframe is not intraday.
        /// AddSmartStopLines is called whether the setting is on or off, so it must handle both
        /// cases.
        /// </summary>
        void ShowSmartRiskLevels(bool showSmartRiskLevels) {
            if (showSmartRiskLevels) {
                if (_swingExit > 0 && !TimeframeIntraday())
                    DrawSwingExit();
            }
            else
                RemoveSwingExit();

            AddSmartStopLines();
            chart1.Invalidate();
            UpdateBrowserChartStyles();
        }

        /// <summary>
        /// SizableToolWindow gives the thinner title bar. The menu check is synced here too because
        /// the method can be called without a click.
        /// </summary>
        void SetSmallBorders() {
            if (_useSmallBorders) {
                FormBorderStyle = FormBorderStyle.SizableToolWindow;
            } else {
                FormBorderStyle = FormBorderStyle.Sizable;
            }
            _toolStripMenuItemSmallBorders.Checked = _useSmallBorders;
        }

        private void _toolStripMenuItemCrossHairSync_Click(object sender, EventArgs e) {
            _crossHairSyncEnabled = _toolStripMenuItemCrossHairSync.Checked;
        }

        /// <summary>
        /// The bitmap is sized to the whole form, but only chart1 is drawn into it. The caller owns
        /// the returned Bitmap.
        /// </summary>
        private Image GetScreenshot() {
            Bitmap bmp = new Bitmap(this.Width, this.Height);
            chart1.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
            return bmp;
        }

        private void _toolStripMenuItemUseBrowserInterface_Click(object sender, EventArgs e) {
            SetUseBrowserInterfaceValue(_toolStripMenuItemUseBrowserInterface.Checked);
        }

        /// <summary>
        /// The requested value is overridden in two cases. An invalid browser forces it off.
        /// AdvancedOEPPopoutMode forces it on and returns early, so the menu check, control
        /// visibility and resizing are not updated on that path.
        /// </summary>
        void SetUseBrowserInterfaceValue(bool value) {
            if (_webBrowser.IsNotValidWebBrowser(false)) {
                value = false;
            }

            if (AdvancedOEPPopoutMode) {
                _useBrowserInterface = true;
                return;
            }

            _useBrowserInterface = value;
            _toolStripMenuItemUseBrowserInterface.Checked = value;

            // Shows or hides the controls before PnP data is requested and the chart is resized,
            // so ResizeChart sees the final layout.
            SetupWebBrowserInterface();

            if (_useBrowserInterface && _pnpChartEnabled == true) {
                RequestNewPnPTickerSymbolData();
            }

            ResizeChart();
        }

        private void _toolStripMenuItemDisplayBrowserDevToolsInterface_Click(object sender, EventArgs e) {
            _displayBrowserDevTools = _toolStripMenuItemDisplayBrowserDevToolInterface.Checked;
            DisplayBrowserDevTools();
        }
        /// <summary>
        /// Toggles the ChromiumWebBrowser controls against every other control in
        /// tableLayoutPanel1, so exactly one interface group is visible. SuspendLayout and
        /// ResumeLayout batch the visibility changes into one layout pass.
        /// </summary>
        void SetupWebBrowserInterface() {
            SuspendLayout();
            foreach (Control control in tableLayoutPanel1.Controls) {
                if(control is ChromiumWebBrowser) {
                    control.Visible = _useBrowserInterface;
                }else {
                    control.Visible = !_useBrowserInterface;
                }
            }
            ResumeLayout();

            // Turning the browser off cancels the callback and aborts any pending PnP request, so
            // its reply is not handled after the browser is hidden.
            if (_useBrowserInterface == false && _outstandingPnPRequest != null) {
                _outstandingPnPRequest.CancelListenerCallback();
                _outstandingPnPRequest.Abort();
            }
        }

        private void _toolStripMenuItemDarkTheme_Click(object sender, EventArgs e) {
            // Selected background colors are reset before SetThemeColors applies the theme, so
            // they are not applied on top of the new theme.
            IsDarkTheme = _toolStripMenuItemDarkTheme.Checked;
            DarkThemeClick_ResetSelectedBackgroundColors();
            SetThemeColors();
        }

        #region Background Color Setting

        /// <summary>
        /// Color and style choices kept per chart window. Most have no default here and are filled
        /// in by other code.
        /// </summary>
        public Color SelectedChartGradientColor { get; set; }
        public Color SelectedChartBackgroundColor { get; set; }
        public Color SelectedPriceTextColor { get; set; }
        public Color SelectedDateTextColor { get; set; }
        public Color SelectedStatusLineTextColor { get; set; }

        public Color SelectedUpCandleColor { get; set; }

        public Color SelectedDownCandleColor { get; set; }
        public Color SelectedOutlineWickColor { get; set; }
        public Color SelectedDisplayPriorDayCloseColor { get; set; }
        public bool ColorPickerIsGradientChecked { get; set; }
        public bool ColorPickerIsGradientAreaColorChecked { get; set; }
        /// <summary>
        /// Starts from the global GuiSettings value when the form is constructed and can then
        /// change per window.
        /// </summary>
        public bool ColorPickerIsDisplayPriorDayCloseChecked { get; set; } = GuiSettings.SelectedDisplayPriorDayClose;
        public bool IsWatermarkDarkTheme { get; set; }
        public bool IsLogarithmicMode { get; set; }
        public int ComparisonSymbolLineWidth { get; set; }

        public int? WatermarkOpacity { get; set; }
        public LayoutChartStyleModel SelectedPIPChartStyle { get; set; }
        public string SelectedHighchartIndicators { get; set; }
        public string SingleStockBaseColor { get; set; }
        public string SingleStockWindowState { get; set; }
        public string CompanyProfileState { get; set; }
        public bool AdvancedOEPOpen { get; set; }

        /// <summary>
        /// Starts closed. AdvancedOEPOpen has no initializer, so it starts false as well.
        /// </summary>
        public bool BasicOEPOpen { get; set; } = false;

        private bool IsSelectedBackgroundColorEmpty(Color color) {
            //these checks are necessary because component designer sometimes oddly sets the background color of the
            //color picken panel to (0,0,0,0) or solid white when this form is first shown. (hex values: 00000000, FFFFFFFF)

            string systemDefaultEmptyColor = "0";
            string rogueEmptyColor = "255";
            // A color counts as empty when IsEmpty is set or its Name equals either of the two
            // strings above. Callers can then fall back to a default instead of using the picker's
            // value.
            return color.IsEmpty ||
                color.Name == systemDefaultEmptyColor ||
                color.Name == rogueEmptyColor;
        }
        #endregion
    }
}
