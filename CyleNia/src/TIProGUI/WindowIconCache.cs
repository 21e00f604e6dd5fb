using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CyleNia.XML;
using CyleNia.TIProGUI;

namespace CyleNia.TIProGUI
{
	/// <summary>
	/// A class to keep track of, and set, icons for a window
	/// </summary>
	public class WindowIconCache
	{
		/// <summary>
		/// This is the size (in pixels) of the icon to be used in Windows Menu. These should be square.
		/// </summary>
		private static Size MENU_SIZE = new Size(16, 16);

		/// <summary>
		/// Key under WINDOW_ICONS in the XML config that selects this window's icon.
		/// </summary>
		private readonly string _windowName;
		private bool _cacheInitialized;
		private Icon _cachedIcon;

		public WindowIconCache(string windowName = "DEFAULT")
		{
			_windowName = windowName;
		}


		public string WindowName { get { return _windowName; } }

		/// <summary>
		/// Applies the windows icon, loading it if it hasn't already been loaded into the cache.
		/// </summary>
		///<remarks> This setter should be avoided as much as possible, in specific cases where it is needed to forcefully update the icon we use this setter instead of set XML Configuration.</remarks>
		public void SetIcon(Form form, bool rememberThisOne = false)
		{
			// The first call reads the config; later calls reuse whatever was cached, even when
			// that is null.
			LoadCache();
			if (_cachedIcon != null)
			{
				form.Icon = _cachedIcon;
			}
			else if (rememberThisOne)
			{
				// Only reached when neither the config nor the default supplied an icon, so the
				// form's own icon becomes the cached one.
				this._cachedIcon = form.Icon;
			}
		}
		/// <summary>
		/// If needed, initializes the cache with the icon loaded from the xml.
		/// </summary>
		private void LoadCache()
		{
			if (!_cacheInitialized)
			{
				try
				{
					var node = XmlHelper.Select(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "WINDOW_ICONS"), _windowName));

					string method = XmlHelper.Property(node, "METHOD", "");
					string name = XmlHelper.Text(node);

					if (method == "internal")
					{
						// With METHOD "internal", the node text is a type name whose resources
						// hold the icon under the WHICH key.
						var type = GetType(name);
						if (type != null)
						{
							string which = XmlHelper.Property(node, "WHICH", "$this.Icon");

							var resources = new ComponentResourceManager(type);

							_cachedIcon = (Icon)resources.GetObject(which);
						}
					}
					else if(name != null)
                    {
						// Otherwise the node text is a file path relative to the executable's
						// folder.
						_cachedIcon = new Icon(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), name));
					}
				}
				catch
				{
					//This is okay. If there's no icon in XML, it will just try to put in the default. 
				}

				// wait to use this because we want good if possible.
				if ((_cachedIcon == null) && (GuiEnvironment.DefaultIcon != null) && (this != GuiEnvironment.DefaultIcon))
				{
					_cachedIcon = GuiEnvironment.DefaultIcon.Icon;
				}

				// Set even when no icon was found, so a failed lookup is not retried.
				_cacheInitialized = true;
			}
		}

		private static Type GetType(string name)
		{
			// Returns the first match across all loaded assemblies, or null when none define the
			// name.
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				var type = assembly.GetType(name);
				if (type != null)
				{
					return type;
				}
			}
			return null;
		}

		/// <summary>
		/// Uses the default setter for this item, but returns the cached icon if initialized.
		/// </summary>
		public Icon Icon
		{
			get {LoadCache(); return _cachedIcon; }
			// Setting the icon marks the cache as loaded, so the XML is never consulted
			// afterwards.
			set { _cachedIcon = value; _cacheInitialized = true; }
		}

		public Bitmap GetBitmap(Size size)
		{
			return Icon == null ? null : new Icon(Icon, size).ToBitmap();
		}

		/// <summary>
		/// Menu item bitmap for Windows menu (16x16)
		/// </summary>
		public Bitmap MenuImage { get { return GetBitmap(MENU_SIZE); } }
    }
}
