using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.ExternalLinkingV2
{
    /// <summary>
    /// Keeps the external links and sends symbols through them; ExternalLinkingModel shows and
    /// edits them through this.
    /// </summary>
    public interface IExternalLinkEngine
    {
        /// <summary>Raised after any change to the links.</summary>
        event Action LinksChanged;

        IReadOnlyList<ExternalLink> Links { get; }

        /// <summary>Whether Idea Surfing's visits are sent to the links.</summary>
        bool Surfing { get; set; }

        void Add(ExternalLink link);

        void Replace(ExternalLink old, ExternalLink changed);

        void Remove(IReadOnlyList<ExternalLink> links);

        /// <summary>Switches the links on; returns those that stayed off.</summary>
        IReadOnlyList<ExternalLink> Enable(IReadOnlyList<ExternalLink> links);

        void Disable(IReadOnlyList<ExternalLink> links);

        /// <summary>The title of the window with this handle, or null when there is none.</summary>
        string WindowTitle(IntPtr handle);

        bool WindowExists(IntPtr handle);
    }
}
