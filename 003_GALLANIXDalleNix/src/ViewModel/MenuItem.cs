/*
 * Menu entry model for data binding. It holds a header, a command parameter and a DelegateCommand
 * exposed as ICommand, fixed colors, and a lazily created list of child entries for nested menus.
 */
using Caliburn.Micro;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace GALLANIX.DalleNix.ViewModel
{
    public class MenuItem : PropertyChangedBase
    {
        public Brush Foreground
        {
            get
            {
                return Brushes.Black;
            }
        }
        public Brush Background
        {
            get
            {
                return Brushes.White;
            }
        }

        public Brush Background2
        {
            get
            {
                // Lavender only when the current Windows user name, lowercased, contains one of
                // two fixed substrings; black for everyone else.
                if (Environment.UserName.ToLower().Contains("jdoe") || Environment.UserName.ToLower().Contains("entwickler")) return Brushes.Lavender;
                return Brushes.Black;
            }
        }

        public string Header { get; set; }
        public string CommandParameter { get; set; }
        public DelegateCommand DelegateCommand { get; set; }
        public ICommand Command
        {
            // Null when no DelegateCommand has been assigned.
            get { return DelegateCommand; }
        }
        private ObservableCollection<MenuItem> _items;
        /// <summary>
        /// Created on the first read and kept afterwards, so Items never returns null.
        /// </summary>
        public ObservableCollection<MenuItem> Items { get { return _items = _items ?? new ObservableCollection<MenuItem>(); } }
    }
}
