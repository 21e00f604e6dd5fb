/*
 * Gives the formula editor what it needs from the running app: a formula server built from the
 * connection's login manager, usage recording, a refresh of every open refreshable window, the
 * classic help window and logging. Failures are swallowed or logged rather than thrown; OpenHelp
 * reports one by returning null.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.FormulaEditor;

namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>
    /// The real formula editor world: the server for this connection, the old editor's help window,
    /// and the app's own rule for telling every other window a formula changed.
    /// </summary>
    public sealed class FormulaEditorWorld : IFormulaEditorWorld
    {
        private readonly IConnectionMaster _connectionMaster;

        /// <summary>
        /// Takes the connection this window talks over.
        /// </summary>
        /// <param name="connectionMaster">the connection to use (not null)</param>
        public FormulaEditorWorld(IConnectionMaster connectionMaster)
        {
            if (connectionMaster == null) throw new ArgumentNullException("connectionMaster");
            _connectionMaster = connectionMaster;
            Server = new FormulaServer(connectionMaster.LoginManager);
        }

        public IFormulaServer Server { get; private set; }

        public string ConnectionName => GuiEnvironment.ConnectionName(_connectionMaster);

        public void RecordUse(string what)
        {
            // Any error from usage recording is dropped, so a save, delete or help click never
            // fails because of it.
            try { GuiEnvironment.RecordUseCase(what, _connectionMaster.SendManager); }
            catch (Exception) { }
        }

        public void RefreshWindows()
        {
            // The open forms are copied to a list first, so a refresh that opens or closes a form
            // doesn't change the collection being looped over.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                ICanRefreshNow refreshable = form as ICanRefreshNow;
                if (refreshable == null || form.IsDisposed) continue;
                // Each form's error is logged and the loop goes on, so one failing window doesn't
                // stop the rest from refreshing.
                try { refreshable.RefreshNow(); }
                catch (Exception exception) { Log("FormulaEditorV2 - " + form.GetType().Name + " could not refresh itself: " + exception.GetType().Name + ": " + exception.Message); }
            }
        }

        public IFormulaHelp OpenHelp(Form near)
        {
            // On failure null comes back; the editor window keeps its help field null and tries
            // again on the next help request.
            try { return new ClassicHelp(near); }
            catch (Exception exception)
            {
                Log("FormulaEditorV2 - the help window could not be made: " + exception.GetType().Name + ": " + exception.Message);
                return null;
            }
        }

        public void Log(string line)
        {
            // Never throws.
            try { SupportUploadLogger.Log(line); }
            catch (Exception) { }
        }

        private sealed class ClassicHelp : IFormulaHelp
        {
            private readonly FormulaEditorHelp _window;

            public ClassicHelp(Form near)
            {
                _window = new FormulaEditorHelp();
                // The help window opens positioned relative to the editor form passed as near.
                GuiEnvironment.SetWindowOpeningPosition(_window, near);
            }

            public void Show()
            {
                _window.Show();
                _window.BringToFront();
                // Setting Normal after showing brings a minimized help window back to view.
                _window.WindowState = System.Windows.Forms.FormWindowState.Normal;
            }

            public void Highlight(string before, string selection, string after)
            {
                _window.HighlightNamedItems(before, selection, after);
            }

            public void Dispose()
            {
                _window.Dispose();
            }
        }
    }
}
