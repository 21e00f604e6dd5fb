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
}
