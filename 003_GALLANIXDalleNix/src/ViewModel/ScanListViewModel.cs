/*
 * Presents a Daltavex scan list for editing. Length is read from and written to the model
 * directly. Each change rebuilds one wrapper per visible entry, tagged with its zero-based
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;

namespace GALLANIX.DalleNix.ViewModel
{
    /// <summary>
    /// The editable part of a Daltavex scan list: its first Length entries, Length capped at the
    /// sensor's maximum scan list length.
    /// </summary>
    public class ScanListViewModel : PropertyChangedBase
    {
        private readonly ScanList _scanList;
        private readonly int _maximumLength;

        public ScanListViewModel(ScanList scanList, int maximumLength)
        {
            _scanList = scanList;
            _maximumLength = maximumLength;
            UpdateEntries();
        }

        public int Length
        {
            get { return _scanList.Length; }
            set
            {
                // Only the upper end is capped: with a maximum of 10, setting 14 stores 10, while
                // a value below the maximum is stored as given.
                _scanList.Length = Math.Min(value, _maximumLength);
                UpdateEntries();
                NotifyOfPropertyChange(() => Length);
            }
        }

        public List<ScanListEntryViewModel> ScanListEntries { get; private set; }

        private void UpdateEntries()
        {
            // Take stops at the entries that exist, so Length 10 over 7 entries gives 7 rows. The
            // list is replaced rather than edited, so the notification makes bindings pick up the
            // new list.
            ScanListEntries = _scanList.Entries.Take(_scanList.Length).Select((entry, index) => new ScanListEntryViewModel(entry, index)).ToList();
            NotifyOfPropertyChange(() => ScanListEntries);
        }
    }

    public class ScanListEntryViewModel : PropertyChangedBase
    {
        public ScanListEntryViewModel(ScanListEntry entry, int index)
        {
            Entry = entry;
            Index = index;
        }

        public ScanListEntry Entry { get; private set; }

        public int Index { get; private set; }
    }
}
