/*
 * Defines the contracts for CBT configuration pages. Initializer bundles the filter, connection
 * master, window manager, current strategy and window prefix. A Creator builds an IChild page for
 * an IContainer, which supplies its code, description, connection, min/max values and text boxes,
 * and can show an example.
 */
using System;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.CBT
{
    public struct Initializer
    {
        public CyleNia.ZenbeLio.Configuration.Filter Filter;
        public CyleNia.ZenbeLio.Interfaces.IConnectionMaster ConnectionMaster;
        public CyleNia.ZenbeLio.Configuration.ConfigurationWindowManager ConfigurationWindowManager;
        public CyleNia.ZenbeLio.Configuration.PrepairedStrategy CurrentStrategy;
        public string WindowPrefix;


    }

    public delegate IChild Creator(IContainer container);

    public interface IChild
    {
        String Name { get; }
        Control Body { get; }
        bool CanShowExample { get; }
        void OnShow();
    }

    public interface IContainer
    {
        String InternalCode { get; }
        String Description { get; }
        CyleNia.ZenbeLio.Interfaces.IConnectionMaster ConnectionMaster { get; }
        Nullable<double> MinValue { get; }
        Nullable<double> MaxValue { get; }
        TextBox MinTextBox { get; }
        TextBox MaxTextBox { get; }
        void ShowExample();
    }
}
