/*
 * A dialog that collects a device name and a list of signal names, starting with one entry named
 * Signal1. Result tells the caller whether Ok closed it with a name or Cancel closed it.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;

namespace GALLANIX.DalleNix.ViewModel
{
    public class GenericSignalEntry
    {
        public string SignalName { get; set; }
    }
    
    public class GenericSignalDeviceDialogViewModel : Screen
    {
        public string DeviceName { get; set; }
        public List<GenericSignalEntry> Signals { get; set; } =
            new List<GenericSignalEntry>() {new GenericSignalEntry() {SignalName = "Signal1"}};
        public bool Result { get; set; }
        
        public void Ok()
        {
            // An empty or null name keeps the dialog open and leaves Result unchanged; one
            // specific machine name gets a different message wording.
            if (!string.IsNullOrEmpty(DeviceName))
            {
                Result = true;
                TryCloseAsync();
            }
            else
            {
                if (Environment.MachineName == "workstation1.example")
                {
                    System.Windows.MessageBox.Show("Es gilt zwar: 'Wähniger ist mähr', aber der Name sollte trotzdem nicht leer sein!");
                }
                else
                {
                    System.Windows.MessageBox.Show("Der Name sollte nicht leer sein!");
                }
            }
        }

        public void Cancel()
        {
            Result = false;
            TryCloseAsync();
        }
    }
}
