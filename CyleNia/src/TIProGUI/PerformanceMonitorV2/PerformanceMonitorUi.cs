/*
 * Draws a small clickable status light showing the worst level of the latest performance report.
 * PerformanceLight is a WPF block whose background colour follows the level and whose pulse line
 * is inked to contrast with it. It redraws on Show, on load and on theme changes.
 * PerformanceLightHost embeds it in WinForms, shows the service's latest report at once and then
 * follows its Updated event. PerformanceMonitorLight hands the host out as a plain Control with
 * the open callback attached.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.PerformanceMonitorV2
{
    public sealed class PerformanceLight : UserControl, IDisposable
    {
        private const string Pulse = "M2,11 H12 L15,8 L18,13 L21,2.5 L24,18.5 L26.5,11 H28 L30.5,7 L33.5,13 L34.8,11 H38";

        private readonly Border _block;

        private readonly Path _line;

        /// <summary>
        /// Read by Dress to choose the brush. It starts at the enum default until Show is called.
        /// </summary>
        private PerformanceLevel _level;

        private bool _disposed;

        public event Action OpenRequested;

        public PerformanceLevel Level => _level;

        public PerformanceLight()
        {
            // The control gets its own dictionary so the warning brush can be swapped per instance
            // without touching shared theme resources.
            Resources = new ResourceDictionary();
            ModernThemeService.Register(Resources);
            Resources["PmWarnBrush"] = new SolidColorBrush(PerformanceMonitorView.WarningColor(false));
            // Hit testing is off so clicks on the line reach the border's click handler.
            _line = new Path
            {
                Data = Geometry.Parse(Pulse),
                StrokeThickness = 2.0,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(5.0, 3.0, 5.0, 3.0),
                IsHitTestVisible = false
            };
            _block = new Border
            {
                CornerRadius = new CornerRadius(3.0),
                BorderThickness = new Thickness(1.0),
                Child = _line,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };
            _block.MouseLeftButtonUp += delegate
            {
                this.OpenRequested?.Invoke();
            };
            _block.MouseEnter += delegate
            {
                _block.SetResourceReference(Border.BorderBrushProperty, "TextBrush");
            };
            _block.MouseLeave += delegate
            {
                _block.BorderBrush = Brushes.Transparent;
            };
            _block.BorderBrush = Brushes.Transparent;
            Content = _block;
            // Unloaded removes the dictionary from the theme service, so each load registers it
            // again and redraws with the current palette.
            Loaded += delegate
            {
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                Dress();
            };
            Unloaded += delegate
            {
                ModernThemeService.Unregister(Resources);
            };
            ModernThemeService.Changed += OnThemeChanged;
            Dress();
        }

        public void Show(PerformanceReport report)
        {
            // A null report is shown as Good, together with the "first reading" tooltip.
            Set(report?.Worst ?? PerformanceLevel.Good, report);
        }

        private void Set(PerformanceLevel level, PerformanceReport report)
        {
            _level = level;
            ToolTip = ((report == null) ? "Performance Monitor: taking the first reading. Click to open it." : ("Performance Monitor: " + PerformanceText.Headline(report) + ". " + PerformanceText.Detail(report) + " Click to open it."));
            Dress();
        }

        /// <summary>
        /// Theme changes are marshalled onto the control's dispatcher. The disposed check covers a
        /// queued redraw that runs after Dispose.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)delegate
            {
                if (!_disposed)
                {
                    Dress();
                }
            });
        }

        /// <summary>
        /// The warning brush is rebuilt from the palette's light or dark setting on each call.
        /// Critical maps to LossBrush, Warning to PmWarnBrush and any other level to GainBrush.
        /// </summary>
        private void Dress()
        {
            ModernPalette modernPalette = ModernThemeService.PaletteFor(Resources);
            Resources["PmWarnBrush"] = new SolidColorBrush(PerformanceMonitorView.WarningColor(modernPalette.IsLight));
            string resourceKey = _level switch
            {
                PerformanceLevel.Critical => "LossBrush",
                PerformanceLevel.Warning => "PmWarnBrush",
                _ => "GainBrush",
            };
            // A resource reference lets the background follow later theme swaps without another
            // call.
            _block.SetResourceReference(Border.BackgroundProperty, resourceKey);
            // The stroke needs a concrete colour. If the key does not resolve to a
            // SolidColorBrush, white is used; otherwise the ink is derived from the brush colour.
            if (!(Resources[resourceKey] is SolidColorBrush solidColorBrush))
            {
                _line.Stroke = new SolidColorBrush(Colors.White);
            }
            else
            {
                _line.Stroke = new SolidColorBrush(ModernPalette.InkOn(solidColorBrush.Color));
            }
        }

        /// <summary>
        /// Idempotent. It detaches from the theme service so later theme changes stop calling into
        /// this control.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                ModernThemeService.Changed -= OnThemeChanged;
                ModernThemeService.Unregister(Resources);
            }
        }
    }

    internal sealed class PerformanceLightHost : ElementHost
    {
        private readonly PerformanceLight _light = new PerformanceLight();

        /// <summary>
        /// Forwards handlers straight to the hosted light, so clicks reach the subscriber without
        /// relaying.
        /// </summary>
        public event Action OpenRequested
        {
            add
            {
                _light.OpenRequested += value;
            }
            remove
            {
                _light.OpenRequested -= value;
            }
        }

        public PerformanceLight Light => _light;

        /// <summary>
        /// The host starts at 40x20 and shows the latest report before subscribing, so a first
        /// reading is visible right away.
        /// </summary>
        public PerformanceLightHost()
        {
            Size = new System.Drawing.Size(40, 20);
            Margin = new System.Windows.Forms.Padding(0);
            Child = _light;
            _light.Show(PerformanceMonitorService.Latest);
            PerformanceMonitorService.Updated += OnUpdated;
        }

        private void OnUpdated(PerformanceReport report)
        {
            if (!IsDisposed && !Disposing)
            {
                _light.Show(report);
            }
        }

        /// <summary>
        /// Inside a TableLayoutPanel outside the first column, the column is set to twice the
        /// height to keep the 2:1 shape. A height of 24 gives a width of 48.
        /// </summary>
        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            if (Parent is System.Windows.Forms.TableLayoutPanel tableLayoutPanel)
            {
                int column = tableLayoutPanel.GetCellPosition(this).Column;
                if (column > 0)
                {
                    tableLayoutPanel.ColumnStyles[column].Width = Height * 2;
                }
            }
        }

        /// <summary>
        /// The Updated event is static, so without unsubscribing it would keep this host alive and
        /// keep calling into it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                PerformanceMonitorService.Updated -= OnUpdated;
                _light.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public static class PerformanceMonitorLight
    {
        public static System.Windows.Forms.Control Create(Action opened)
        {
            PerformanceLightHost performanceLightHost = new PerformanceLightHost();
            performanceLightHost.OpenRequested += opened;
            return performanceLightHost;
        }
    }
}
