using System.Collections.Generic;
using CyleNia.Extensions;
using CyleNia.TIProGUI;
using Xunit;

namespace CyleNia.Tests.GuiCore
{
    /// <summary>
    /// An extension as the program finds it: a public static GetExtensions(object). It answers
    /// only the test's own main program, so the real program loading this DLL gets nothing.
    /// </summary>
    public static class TestExtension
    {
        public class Init : IMainInit
        {
            public object MainProgram;
            public bool Initialized;
            public void MainInit() { Initialized = true; }
        }

        public static readonly object TestProgram = new object();

        public static IList<object> GetExtensions(object mainProgram)
        {
            if (mainProgram != TestProgram)
                return new List<object>();
            return new List<object> { new Init { MainProgram = mainProgram }, "not an IMainInit" };
        }
    }

    public class ExtensionLoaderTests
    {
        [Fact]
        public void AnExtensionBesideTheProgramIsFoundAndInitialized()
        {
            var files = new[]
            {
                typeof(ExtensionLoaderTests).Assembly.Location,
                typeof(CyleNia.XML.XmlHelper).Assembly.Location,   // a library that does not reference the program
                typeof(ExtensionLoader).Assembly.Location,         // the program itself
                "/nonexistent/Missing.dll",
            };
            List<IMainInit> found = ExtensionLoader.Load(files, TestExtension.TestProgram);
            var init = Assert.IsType<TestExtension.Init>(Assert.Single(found));
            Assert.True(init.Initialized);
            Assert.Same(TestExtension.TestProgram, init.MainProgram);
        }
    }
}
