/*
 * Builds one ScanListEntryViewModel2 per scan list entry, numbering them from 0 and sharing the
 * repository, and exposes the list for the editor view.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using Gallanix.Measurement.Model;
using SignalManagement;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace GALLANIX.DalleNix.ViewModel
{
    public class ScanListEditorViewModel: Screen
    {
        private readonly List<ScanListEntryViewModel2> _scanListEntries;
        private ScanList2 _scanList;
        private ScanListEntryRepository _repository;

        public ScanListEditorViewModel(ScanList2 scanList, ScanListEntryRepository repository)
        {
            DisplayName = "Scanlist Editor";
            int index = 0;
            Contract.Requires(repository != null);

            _repository = repository;
            _scanList = scanList;
            _scanListEntries = new List<ScanListEntryViewModel2>();
            foreach (var entry in _scanList.Entries)
            {
                // Only the first Length entries are taken, and the index grows only when an entry
                // is added; with Length 3 and five entries, the editor shows indices 0 to 2.
                if (index < scanList.Length)
                {
                    ScanListEntryViewModel2 listEntry = new ScanListEntryViewModel2(entry, index++, _repository);
                    _scanListEntries.Add(listEntry);
                }
            }
        }

        public List<ScanListEntryViewModel2> ScanListEntries
        {
            get
            {
                return _scanListEntries;
            }
        }
    }
}
