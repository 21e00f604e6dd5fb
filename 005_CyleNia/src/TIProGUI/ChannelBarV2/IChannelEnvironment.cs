using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    /// <summary>
    /// What opening a channel stands on: the server's cloud answer, the layout restore, the
    /// open windows, the browser, the use-case log and the user.
    /// </summary>
    public interface IChannelEnvironment
    {
        /// <summary>Asks the server for a cloud item; onBody gets the answer on the UI thread.</summary>
        void SendCloudRequest(string code, Action<byte[]> onBody);

        /// <summary>Tells the cloud loader whether the windows now opening come from a channel.</summary>
        void SetCloudLoadFlags(bool loading);

        void RestoreLayout(XmlNode layout, bool dockPanelMode, MainDockForm dock, bool intoDockChannel);

        bool ContainsDock(XmlNode layout);

        IList<Form> OpenForms();

        void CloseForm(Form form);

        void OpenBrowser(string url);

        void RecordUseCase(string useCase);

        /// <summary>Whether the program lets this cloud link open.</summary>
        bool AllowCloud(string code);

        /// <summary>Tells the user something went wrong.</summary>
        void Tell(string message);
    }

    /// <summary>An environment that can put back the windows a channel replaced.</summary>
    public interface IChannelUndoEnvironment
    {
        /// <summary>The layout of just these windows.</summary>
        XmlDocument SaveForms(IList<Form> forms);
    }

    /// <summary>A window that is a channel bar; a dock opened from it is a channel dock.</summary>
    public interface IChannelBarWindow
    {
    }

    /// <summary>Fetches the text of a web page, following redirects.</summary>
    public interface IChannelWeb
    {
        /// <summary>The page's text, or null when it could not be read; landed is where the request ended up.</summary>
        string GetText(Uri address, out Uri landed);
    }
}
