using System;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Where this product keeps its files: the folder name under the user's documents (the
    /// internal application name, or the classic name when none is set) and the root of the shared
    /// default files, SharedDefaults beside the program (bin/SharedDefaults).
    /// </summary>
    public sealed class ProductIdentity
    {
        private const string CLASSIC_NAME = "CyleNia";

        public static ProductIdentity Current
        {
            get { return new ProductIdentity(GuiEnvironment.AppNameInternal); }
        }

        private readonly string _name;

        private ProductIdentity(string name)
        {
            _name = name;
        }

        public string DataFolderOrClassic
        {
            get { return string.IsNullOrWhiteSpace(_name) ? CLASSIC_NAME : _name; }
        }

        /// <summary>
        /// Callers add the application name and the file, for example
        /// SharedDefaultsRoot\CyleNia\DEFAULT_TOPLIST_V2.WTI.
        /// </summary>
        public string SharedDefaultsRoot
        {
            get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(ProductIdentity).Assembly.Location), "SharedDefaults"); }
        }
    }
}
