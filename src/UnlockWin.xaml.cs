using System.Windows;
using Microsoft.Win32;
using System;
using MahApps.Metro.Controls;

using Utility.ModifyRegistry;

namespace RenroRel
{  
    /// <summary>
    /// Interaction logic for UnlockWin.xaml
    /// </summary>
    public partial class UnlockWin : MetroWindow
    {
        /// <summary>
        /// Constructor
        /// Make sure the fields are filled
        /// </summary>
        public UnlockWin()
        {
            InitializeComponent();
            // Pre-fills the name only when one was stored earlier. The code box is always left
            // blank.
            if (Properties.Settings.Default.UN.Length > 0)
                userName.Text = Properties.Settings.Default.UN;
        }
        /// <summary>
        /// Save the properties
        /// </summary>
        /// <param name="sender">The Object calling the function</param>
        /// <param name="e">Event Arguments</param>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved before the registry write, so they are kept even if the registry
            // step throws.
            Properties.Settings.Default.UN = userName.Text;
            Properties.Settings.Default.UC = unlockCode.Text;
            Properties.Settings.Default.Save();

            try
            {
                ModifyRegistry myRegistry = new ModifyRegistry();
                // CreateSubKey opens HKCU\RenroRel if it exists and creates it otherwise.
                RegistryKey x = Registry.CurrentUser.CreateSubKey("RenroRel");
                myRegistry.BaseRegistryKey = x;
                myRegistry.Write("UN", userName.Text);
                myRegistry.Write("UC", unlockCode.Text);
            }
            catch(Exception ) { }
            
            // Reached even when the registry write failed, so the caller always sees OK.
            DialogResult = true;
        }
    }
}
