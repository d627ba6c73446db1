/*
 * Edits a sensor's scan list in a dialog. Scanlist mirrors the sensor's entries for the view, and
 * fixed option lists feed the editor's choice fields. Load replaces the sensor's entries with a
 * list read from a file and mirrors them again, while Save writes the sensor's own list to a file.
 * Both file operations go through the ConfigurationManager taken from the IoC container.
 */
using GALLANIX.DalleNix.Model.Velrora;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace GALLANIX.DalleNix.ViewModel.Velrora
{
    public class ScanlistEditorViewModel : Screen
    {
        #region Constructors

        public ScanlistEditorViewModel(VelroraSensor sensor)
        {
            _sensor = sensor;
            Scanlist = new ObservableCollection<ScanlistEntry>();

            UpdateEntries();
        }
        #endregion

        #region Properties
        /// <summary>
        /// This getter and the option getters below build a new list on every read. The strings are
        /// the choices offered for the entry fields.
        /// </summary>
        public List<string> DynamicItems
        {
            get
            {
                List<string> s = new List<string>();
                s.Add("Inphase");
                s.Add("Antiphase");
                s.Add("Low");
                s.Add("High");
                return s;
            }
        }

        public List<string> StaticItems
        {
            get
            {
                List<string> s = new List<string>();
                s.Add("LOW");
                s.Add("HIGH");
                return s;
            }
        }

        public List<string> TransferPins
        {
            get
            {
                List<string> s = new List<string>();
                s.Add("TRF0");
                s.Add("TRF1");
                return s;
            }
        }

        public List<string> StepLimitValues
        {
            get
            {
                List<string> s = new List<string>();
                s.Add("OFF");
                s.Add("ON");
                return s;
            }
        }

        public List<string> LzvPwmValues
        {
            get
            {
                List<string> s = new List<string>();
                s.Add("SLOW");
                s.Add("INTERM");
                s.Add("FAST");
                return s;
            }
        }

        public ObservableCollection<ScanlistEntry> Scanlist { get; set; }

        #endregion

        #region Private Methods

        /// <summary>
        /// Copies the sensor's entries into the observable collection so the view is notified.
        /// Entries added or removed only in this collection do not reach the sensor's list.
        /// </summary>
        private void UpdateEntries()
        {
            Scanlist.Clear();
            foreach (ScanlistEntry s in _sensor.Scanlist)
            {
                Scanlist.Add(s);
            }
        }

        #endregion

        #region Methods

        public void Load()
        {
            OpenFileDialog ofd = new OpenFileDialog();

            bool? result = ofd.ShowDialog();

            if (result == true)
            {
                Scanlist sl;

                try
                {
                    // If loading fails, or the file holds something other than a Scanlist, the
                    // exception comes before the Clear below. The sensor's list then stays as it
                    // was, and the message box shows the error.
                    sl = (Scanlist)IoC.Get<ConfigurationManager>().LoadConfiguration(ofd.FileName);

                    _sensor.Scanlist.Clear();
                    foreach (ScanlistEntry s in sl)
                    {
                        _sensor.Scanlist.Add(s);
                    }

                    // Mirrors the new sensor entries into the view collection.
                    UpdateEntries();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Depp!\n" + ex.Message);
                }

            }
        }

        public void Save()
        {
            SaveFileDialog sfd = new SaveFileDialog();

            // A cancelled dialog returns false, and nothing is saved.
            bool? result = sfd.ShowDialog();

            if (result == true)
            {
                // This writes _sensor.Scanlist, not the view collection.
                IoC.Get<ConfigurationManager>().SaveConfiguration2(sfd.FileName, _sensor.Scanlist);
            }
        }

        #endregion

        #region Fields

        private VelroraSensor _sensor;

        #endregion
    }
}
