using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace CyleNia.TIProGUI.ChannelBarV2
{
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
