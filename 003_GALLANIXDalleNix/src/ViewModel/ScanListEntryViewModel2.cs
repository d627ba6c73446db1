using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using Gallanix.Measurement.Model;

namespace GALLANIX.DalleNix.ViewModel
{
    /// <summary>
    /// One entry of the scan list editor, with the name under which the repository stores it.
    /// </summary>
    public class ScanListEntryViewModel2 : PropertyChangedBase
    {
        private readonly ScanListEntryRepository _repository;

        public ScanListEntryViewModel2(ScanListEntry2 entry, int index, ScanListEntryRepository repository)
        {
            Entry = entry;
            Index = index;
            _repository = repository;
        }

        public ScanListEntry2 Entry { get; private set; }

        public int Index { get; private set; }

        public string Name => _repository.FindName(Entry);
    }
}
