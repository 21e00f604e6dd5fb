/*
 * Hosts a small window of buttons that hand OddsMaker results, held as CSV text, to external batch
 * scripts or export them as a trade journal file. Each analysis button records a mode and a batch
 * file name, then goes through StartRPartProcess, which either runs the script at once on the
 * saved CSV or first writes the CSV to a timestamped file and continues from there. DoRpart passes
 * the CSV path, the Rscript location and the alert configuration to the script as environment
 * variables. The chosen mode, batch file name and saved file path live in fields shared between
 * these calls, so each button handler sets them before starting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;


namespace CyleNia.TIProGUI
{
    public class OddsMakerOptimizer : Form
    {
        /// <summary>
        /// Selects which extra setting DoRpart passes to the script: normal adds nothing, the other
        /// two add an alternatesettings variable with a distinct value.
        /// </summary>
        private enum RpartVersion
        {
            normal,
            alternateone,
            alternatetwo
        }

        /// <summary>
        /// Query string appended to the alertconfig variable given to the script.
        /// </summary>
        public string Config { get; set; }

        /// <summary>
        /// Window that StartOddsMakerResultsWindow fills with the saved CSV and shows; when it is
        /// null, the report and import-file actions do nothing.
        /// </summary>
        public OddsMakerResults OddsMakerResults { get; set; }

        private string _windowName = "";
        public string WindowName
        {
            get
            {
                return _windowName;
            }
            // Also sets the form caption; the stored name later becomes the base of the saved CSV
            // file name.
            set
            {
                _windowName = value;     
                Text = "OddsMakerOptimizer: " + _windowName; 
            }
        }

        /// <summary>
        /// Results text that DownloadFile writes to disk; an empty string means there is nothing to
        /// save, so the analysis buttons do nothing until a saved file exists.
        /// </summary>
        public string CSV { get; set; }
        /// <summary>
        /// Path of the saved CSV; while it is still empty File.Exists returns false, which sends
        /// the first request through DownloadFile.
        /// </summary>
        private string _localFile = "";

        /// <summary>
        /// Chooses what LocalFileAvailable does after saving: true opens the results window, false
        /// runs the script.
        /// </summary>
        private bool _startOmOnDownload;

        /// <summary>
        /// Buttons disabled while their CSV is being saved, re-enabled and cleared together by
        /// EnableButtons.
        /// </summary>
        private HashSet<Button> _buttonsToEnable = new HashSet<Button>();

        private RpartVersion _rpartVersion;
        private string _rpartBatchFile = "runrpart2.bat";  // normal

        public OddsMakerOptimizer()
        {
            InitializeComponent();
        }

        private void buttonRpart_Click(object sender, EventArgs e)
        {
            _rpartVersion = RpartVersion.normal;
            _rpartBatchFile = "runrpart2.bat";
            StartRPartProcess(buttonRpart);

        }

        /// <summary>
        /// Example: "Gap Up: 5/1" has ':' and '/' turned into '-', giving "Gap Up- 5-1", and after
        /// spaces are removed "GapUp-5-1". Only one leading dash is dropped, so "--x" becomes "-x".
        /// </summary>
        private string MakeFileNameSafe(string value)
        {
            char[] invalidFileChars = Path.GetInvalidFileNameChars();
            foreach (var c in invalidFileChars)
            {
                value = value.Replace(c, '-');
            }

            value = value.Replace(" ", "");
            value = value.Replace("/", "-");
            value = value.Replace(":", "-");

            if (value.StartsWith("-"))
            {
                value = value.Substring(1);
            }
            return value;
        }

        private void DownloadFile()
        {
            if (CSV != "")
            {
                // Name is the cleaned window name plus the current time, for example
                // reports\GapUp-5-1.<timestamp>.csv; the "hh" specifier gives the hour on a
                // 12-hour clock.
                _localFile = GetLocalDirectory() + "\\" + MakeFileNameSafe(_windowName) + "." + DateTime.Now.ToString("yyyy-MM-ddhhmmss") + ".csv";
                using (var writer = new StreamWriter(_localFile))
                {
                    writer.Write(CSV);
                }
                // LocalFileAvailable already re-enables the waiting buttons and clears the set, so
                // the EnableButtons call that follows finds it empty.
                LocalFileAvailable();
                EnableButtons();
            }
        }

        void webClient_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            var thing = e.ProgressPercentage;
        }

        void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            LocalFileAvailable();
        }

        /// <summary>
        /// Continues a pending request once the CSV is on disk; _startOmOnDownload, set by
        /// whichever handler started the save, picks the next step.
        /// </summary>
        private void LocalFileAvailable()
        {
            // Button state is changed on the UI thread; the next step is started on the calling
            // thread.
            MiscHelper.InvokeIfRequired(this, delegate()
            {
                EnableButtons();
            });

            if (_startOmOnDownload)
            {
                StartOddsMakerResultsWindow();
            }
            else
            {
                DoRpart();
            }

        }

        private void EnableButtons()
        {
            foreach (var button in _buttonsToEnable)
            {
                button.Enabled = true;
            }
            _buttonsToEnable.Clear();
        }

        /// <summary>
        /// The environment variables only reach the started process because UseShellExecute is
        /// false, which is what lets ProcessStartInfo pass its own environment.
        /// </summary>
        private void DoRpart()
        {
            try
            {
                var psi = new ProcessStartInfo();
                psi.CreateNoWindow = false;
                psi.UseShellExecute = false;

                psi.EnvironmentVariables.Add("csvfile", _localFile);
                GuiEnvironment.LogMessage("set csvfile="+_localFile);
                psi.EnvironmentVariables.Add("rscriptpath", GetRscriptPath());
                GuiEnvironment.LogMessage("set rscriptpath=" + GetRscriptPath());
                // The script receives a full URL made from a fixed address plus the Config query
                // string.
                psi.EnvironmentVariables.Add("alertconfig", "http://www.stockscanner.example/View.php?" + Config);
                GuiEnvironment.LogMessage("set alertconfig=http://www.stockscanner.example/View.php?" + Config);

                if (_rpartVersion == RpartVersion.alternateone)
                {
                    psi.EnvironmentVariables.Add("alternatesettings", "alternatesettings_one");
                    GuiEnvironment.LogMessage("set alternatesettings=alternatesettings_one");
                }
                else if (_rpartVersion == RpartVersion.alternatetwo)
                {
                    psi.EnvironmentVariables.Add("alternatesettings", "alternatesettings_two");
                    GuiEnvironment.LogMessage("set alternatesettings=alternatesettings_two");
                }

                string fileName = _rpartBatchFile;
                string fullCommand = GetPath(fileName);

                // GetPath returns "" when the batch file is neither on PATH nor one level above
                // the reports directory; the user is told and nothing is launched.
                if (fullCommand == "")
                {
                    MessageBox.Show("Couldn't find " + fileName + " in your machine's path.");
                    return;
                }

                // Running from the batch file's own folder lets relative paths inside the script
                // resolve next to it.
                psi.WorkingDirectory = Path.GetDirectoryName(fullCommand);
                psi.FileName = fullCommand;
                
                GuiEnvironment.LogMessage("Working Directory: "+psi.WorkingDirectory);
                GuiEnvironment.LogMessage("Full Command: "+fullCommand);

                var process = new Process { StartInfo = psi };
                // The process is started and left running; this method does not wait for it or
                // read its output.
                process.Start();

            }
            catch (Exception ex)
            {
                var thing = ex.ToString();
            }
        }

        /// <summary>
        /// Looks on PATH first, then for the file in the parent of the reports directory, that is
        /// DataDirectory\oddsmakeroptimization\&lt;filename&gt;.
        /// </summary>
        private string GetPath(string filename)
        {
            string path = FindExePath(filename);
            
            if (path == "")
            {
                // Try relative path (for FENRORIX)
                string location = GetLocalDirectory()+"\\..\\" + filename;
                if (File.Exists(location))
                {
                    path = location;
                }
            }

            return path;
        }

        /// <summary>
        /// Environment variables in the name are expanded first. A name that exists as given is
        /// made absolute; a bare name with no directory part is searched for in each non-empty,
        /// trimmed PATH entry in order and the first match wins; anything else gives "".
        /// </summary>
        private string FindExePath(string exe)
        {
            exe = Environment.ExpandEnvironmentVariables(exe);
            if (!File.Exists(exe))
            {
                if (Path.GetDirectoryName(exe) == String.Empty)
                {
                    foreach (string test in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                    {
                        string path = test.Trim();
                        if (!String.IsNullOrEmpty(path) && File.Exists(path = Path.Combine(path, exe)))
                            return Path.GetFullPath(path);
                    }
                }
                return "";
            }
            else
            {
                return Path.GetFullPath(exe);
            }
        }

        /// <summary>
        /// Keeps the part of a URL after "OddsMakerResults/" up to the last ".csv",
        /// case-insensitively; "…/OddsMakerResults/run1.csv" maps to &lt;reports&gt;\run1.csv, and
        /// a URL without that part maps to "".
        /// </summary>
        private string GetLocalFile(string url)
        {
            string localFile = "";
            var regExMatch = Regex.Match(url, @"OddsMakerResults/(.*\.csv)", RegexOptions.IgnoreCase);
            if (regExMatch.Success)
            {
                localFile = GetLocalDirectory() + "\\" + regExMatch.Groups[1].Value;
            }
            return localFile;
        }

        /// <summary>
        /// Creates the reports folder on first use, so callers can write into the returned path
        /// straight away.
        /// </summary>
        private string GetLocalDirectory()
        {
            string directory = GuiEnvironment.DataDirectory + "\\oddsmakeroptimization\\reports";
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            
            return directory;
        }

        /// <summary>
        /// Checks the two Program Files folders reported by the system for one install, then each
        /// fixed path in list order, returning the first file that exists.
        /// </summary>
        private string GetRscriptPath()
        {
            string[] possibleLocations =
                {
                    @"c:\program files\r\r-2.15.1\bin\rscript.exe",
                    @"c:\program files (x86)\r\r-2.15.1\bin\rscript.exe",
                    @"d:\program files (x86)\r\r-2.15.1\bin\rscript.exe",
                    @"d:\program files\r\r-2.15.1\bin\rscript.exe",
                    @"c:\program files\r\r-2.15.2\bin\rscript.exe",
                    @"c:\program files (x86)\r\r-2.15.2\bin\rscript.exe",
                    @"d:\program files (x86)\r\r-2.15.2\bin\rscript.exe",
                    @"d:\program files\r\r-2.15.2\bin\rscript.exe",
                    @"c:\program files\r\r-3.5.1\bin\rscript.exe",
                    @"c:\program files (x86)\r\r-3.5.1\bin\rscript.exe",
                    @"d:\program files\r\r-3.5.1\bin\rscript.exe",
                    @"d:\program files (x86)\r\r-3.5.1\bin\rscript.exe",
                    @"f:\program files\r\r-3.5.1\bin\rscript.exe",
                    @"f:\program files (x86)\r\r-3.5.1\bin\rscript.exe"
                };

            string location = ProgramFilesx86() + @"\R\R-2.15.1\bin\RScript.exe";
            if (File.Exists(location)) return location;

            location = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\R\R-2.15.1\bin\RScript.exe";
            if (File.Exists(location)) return location;

            foreach (var path in possibleLocations)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            // With no match, the bare executable name is passed and finding it is left to the
            // script's own environment.
            return "rscript.exe";
        }

        /// <summary>
        /// A 64-bit process, or a 32-bit one running under WOW64 where PROCESSOR_ARCHITEW6432 is
        /// set, reads ProgramFiles(x86); a 32-bit process on 32-bit Windows reads ProgramFiles.
        /// </summary>
        private string ProgramFilesx86()
        {
            if (8 == IntPtr.Size
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        private void buttonShowOMReport_Click(object sender, EventArgs e)
        {
            if (!File.Exists(_localFile))
            {
                _startOmOnDownload = true;
                DownloadFile();
            }
            else
            {
                StartOddsMakerResultsWindow();   
            }
        }

        /// <summary>
        /// Reads the CSV again from disk each time the window is shown, on the UI thread, and does
        /// nothing if there is no results window or no saved file.
        /// </summary>
        private void StartOddsMakerResultsWindow()
        {
            MiscHelper.InvokeIfRequired(this, delegate()
            {
                if (OddsMakerResults != null && File.Exists(_localFile))
                {
                    string csv = File.ReadAllText(_localFile);
                    OddsMakerResults.SetCSV(csv);
                    OddsMakerResults.Show();
                }
            });
        }

        /// <summary>
        /// The button is disabled only when a save is needed, and stays disabled until
        /// LocalFileAvailable re-enables it; if a saved file already exists, the script runs on it
        /// at once without saving again.
        /// </summary>
        private void StartRPartProcess(Button button)
        {
            if (File.Exists(_localFile))
            {
                DoRpart();
            }
            else
            {
                if (CSV != "")
                {
                    _startOmOnDownload = false;

                    button.Enabled = false;
                    if (!_buttonsToEnable.Contains(button))
                    {
                        _buttonsToEnable.Add(button);
                    }

                    DownloadFile();
                }
            }
        }

        /// <summary>
        /// Both Monte Carlo buttons use the alternatetwo mode and differ only in the batch file
        /// they run.
        /// </summary>
        private void button1_Click_1(object sender, EventArgs e)
        {
            _rpartVersion = RpartVersion.alternatetwo;
            _rpartBatchFile = "runrpart3-nomarketfilters.bat";
            StartRPartProcess(buttonRpartAltThree);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            _rpartVersion = RpartVersion.alternatetwo;
            _rpartBatchFile = "runrpart3.bat";
            StartRPartProcess(buttonRpartAltThree);
        }

        private void buttonVariableImportance_Click(object sender, EventArgs e)
        {
            _rpartVersion = RpartVersion.normal;
            _rpartBatchFile = "runvariableimportance.bat";
            StartRPartProcess(buttonVariableImportance);
        }

        private void buttonEdgeCaseDetector_Click(object sender, EventArgs e)
        {
            _rpartVersion = RpartVersion.normal;
            _rpartBatchFile = "runedgecasedetector.bat";
            StartRPartProcess(buttonEdgeCaseDetector);
        }

        /// <summary>
        /// Writes one header row, then two rows per trade: a long trade gives a buy row at entry
        /// and a sell row at exit, a short trade gives sell then buy; each row holds symbol,
        /// action, shares, price and a 24-hour timestamp.
        /// </summary>
        private void buttonMakeImportFile_Click(object sender, EventArgs e)
        {
            try
            {
                if (OddsMakerResults != null)
                {
                    // An open dialog with CheckFileExists off is used so the user can pick a file
                    // name that does not exist yet.
                    OpenFileDialog save = new OpenFileDialog();
                    save.InitialDirectory = GuiEnvironment.DataDirectory;
                    save.CheckFileExists = false;
                    save.FileName = "journalimport.csv";
                    save.Filter = "CSV Files (*.csv)|*.csv";
                    save.DefaultExt = "csv";

                    if (save.ShowDialog() == DialogResult.OK)
                    {
                        var writer = new StreamWriter(save.FileName);
                        // the headers
                        writer.WriteLine("Symbol,Action,Shares,Price,Time");

                        foreach (var tradeRecord in OddsMakerResults.TradeRecords)
                        {
                            string enterAction = "buy";
                            string exitAction = "sell";

                            if (!tradeRecord.Long)
                            {
                                enterAction = "sell";
                                exitAction = "buy";
                            }

                            string entry = tradeRecord.Symbol + "," + enterAction + "," + tradeRecord.Shares + "," + tradeRecord.EntryPrice + "," + tradeRecord.EntryTime.ToString("yyyy-MM-dd HH:mm:ss");
                            string exit = tradeRecord.Symbol + "," + exitAction + "," + tradeRecord.Shares + "," + tradeRecord.ExitPrice + "," + tradeRecord.ExitTime.ToString("yyyy-MM-dd HH:mm:ss");
                            writer.WriteLine(entry);
                            writer.WriteLine(exit);
                        }

                        writer.Close();
                    }
                    save.Dispose();
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("Error saving import file: " + exception.StackTrace, "Error Saving File");
            }
        }

        private System.ComponentModel.IContainer components = null;
        private Button buttonRpart;
        private Button buttonRpartAltThree;
        private Button buttonVariableImportance;
        private Button buttonEdgeCaseDetector;
        private Button buttonMakeImportFile;
        private Button buttonMonteCarloWithMarket;

        /// <summary>
        /// Disposes the designer container's components before the form itself when disposing is
        /// true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places the six buttons in one column at x = 12, 29 pixels apart from top to bottom:
        /// original RPart, Monte Carlo without market filters, Monte Carlo with market filters,
        /// variable importance, edge case detector and the import file button.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonRpart = new System.Windows.Forms.Button();
            this.buttonRpartAltThree = new System.Windows.Forms.Button();
            this.buttonVariableImportance = new System.Windows.Forms.Button();
            this.buttonEdgeCaseDetector = new System.Windows.Forms.Button();
            this.buttonMakeImportFile = new System.Windows.Forms.Button();
            this.buttonMonteCarloWithMarket = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // buttonRpart
            // 
            this.buttonRpart.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonRpart.Location = new System.Drawing.Point(12, 12);
            this.buttonRpart.Name = "buttonRpart";
            this.buttonRpart.Size = new System.Drawing.Size(393, 23);
            this.buttonRpart.TabIndex = 3;
            this.buttonRpart.Text = "Original RPart (quick but can easily over-optimize)";
            this.buttonRpart.UseVisualStyleBackColor = true;
            this.buttonRpart.Click += new System.EventHandler(this.buttonRpart_Click);
            // 
            // buttonRpartAltThree
            // 
            this.buttonRpartAltThree.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonRpartAltThree.Location = new System.Drawing.Point(12, 41);
            this.buttonRpartAltThree.Name = "buttonRpartAltThree";
            this.buttonRpartAltThree.Size = new System.Drawing.Size(393, 23);
            this.buttonRpartAltThree.TabIndex = 7;
            this.buttonRpartAltThree.Text = "Monte Carlo RPart (random sampling, takes longer, exclude market filters)";
            this.buttonRpartAltThree.UseVisualStyleBackColor = true;
            this.buttonRpartAltThree.Click += new System.EventHandler(this.button1_Click_1);
            // 
            // buttonVariableImportance
            // 
            this.buttonVariableImportance.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonVariableImportance.Location = new System.Drawing.Point(12, 99);
            this.buttonVariableImportance.Name = "buttonVariableImportance";
            this.buttonVariableImportance.Size = new System.Drawing.Size(393, 23);
            this.buttonVariableImportance.TabIndex = 8;
            this.buttonVariableImportance.Text = "Random Forest Variable Importance (which filters are important)";
            this.buttonVariableImportance.UseVisualStyleBackColor = true;
            this.buttonVariableImportance.Click += new System.EventHandler(this.buttonVariableImportance_Click);
            // 
            // buttonEdgeCaseDetector
            // 
            this.buttonEdgeCaseDetector.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonEdgeCaseDetector.Location = new System.Drawing.Point(12, 128);
            this.buttonEdgeCaseDetector.Name = "buttonEdgeCaseDetector";
            this.buttonEdgeCaseDetector.Size = new System.Drawing.Size(393, 23);
            this.buttonEdgeCaseDetector.TabIndex = 9;
            this.buttonEdgeCaseDetector.Text = "Edge Case Detector (usually quick)";
            this.buttonEdgeCaseDetector.UseVisualStyleBackColor = true;
            this.buttonEdgeCaseDetector.Click += new System.EventHandler(this.buttonEdgeCaseDetector_Click);
            // 
            // buttonMakeImportFile
            // 
            this.buttonMakeImportFile.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonMakeImportFile.Location = new System.Drawing.Point(12, 157);
            this.buttonMakeImportFile.Name = "buttonMakeImportFile";
            this.buttonMakeImportFile.Size = new System.Drawing.Size(393, 23);
            this.buttonMakeImportFile.TabIndex = 10;
            this.buttonMakeImportFile.Text = "Create Trade Journal Import File";
            this.buttonMakeImportFile.UseVisualStyleBackColor = true;
            this.buttonMakeImportFile.Click += new System.EventHandler(this.buttonMakeImportFile_Click);
            // 
            // buttonMonteCarloWithMarket
            // 
            this.buttonMonteCarloWithMarket.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonMonteCarloWithMarket.Location = new System.Drawing.Point(12, 70);
            this.buttonMonteCarloWithMarket.Name = "buttonMonteCarloWithMarket";
            this.buttonMonteCarloWithMarket.Size = new System.Drawing.Size(393, 23);
            this.buttonMonteCarloWithMarket.TabIndex = 11;
            this.buttonMonteCarloWithMarket.Text = "Monte Carlo RPart (random sampling, takes longer, include market filters)";
            this.buttonMonteCarloWithMarket.UseVisualStyleBackColor = true;
            this.buttonMonteCarloWithMarket.Click += new System.EventHandler(this.button1_Click);
            // 
            // OddsMakerOptimizer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(417, 213);
            this.Controls.Add(this.buttonMonteCarloWithMarket);
            this.Controls.Add(this.buttonMakeImportFile);
            this.Controls.Add(this.buttonEdgeCaseDetector);
            this.Controls.Add(this.buttonVariableImportance);
            this.Controls.Add(this.buttonRpartAltThree);
            this.Controls.Add(this.buttonRpart);
            this.Name = "OddsMakerOptimizer";
            this.Text = "OddsMakerOptimizer";
            this.ResumeLayout(false);
        }
    }
}
