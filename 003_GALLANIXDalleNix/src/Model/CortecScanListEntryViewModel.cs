/*
 * Gives a bound view one scan-list entry. It has three measured values that raise change
 * notifications, and checkboxes that read and write single bits of the entry's two 16-bit masks.
 * The checkboxes work on the entry object itself, so that object always holds the current bit
 * state and nothing has to be copied back.
 */
using Caliburn.Micro;
using System;

namespace GALLANIX.DalleNix.Model
{
    public class CortecScanListEntryViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Held by reference, so every checkbox change lands in the same object whose masks are
        /// later turned into bytes and sent to the device.
        /// </summary>
        private readonly CortecScanListEntry _entry;
        public CortecScanListEntryViewModel(CortecScanListEntry entry, int index)
        {
            _entry = entry;
            Index = index;
        }

        public int Index { get; set; }
        private int _transmission;
        public int Transmission
        {
            get { return _transmission; }
            set
            {
                _transmission = value;
                // Raises a notification on every set, even when the value is unchanged; Positive
                // and Negative raise one only when the value differs.
                NotifyOfPropertyChange(() => Transmission);
            }
        }

        private int _positive;
        public int Positive
        {
            get { return _positive; }
            set
            {
                if (value == _positive) return;
                _positive = value;
                NotifyOfPropertyChange(() => Positive);
            }
        }

        private int _negative;

        public int Negative
        {
            get { return _negative; }
            set
            {
                if (value == _negative) return;
                _negative = value;
                NotifyOfPropertyChange(() => Negative);
            }
        }

        public bool Prbs0
        {
            get { return (_entry.PrbsOutputMask & 0x0001) != 0; }
            // Sets or clears bit 0 and keeps the other bits. With a mask of 0x0003, setting false
            // gives 0x0003 & ~0x0001 = 0x0002. The ushort cast is needed because the bit operators
            // yield int.
            set { _entry.PrbsOutputMask = value ? (ushort)(_entry.PrbsOutputMask | 0x0001) : (ushort)(_entry.PrbsOutputMask & ~0x0001); }
        }


        public bool Prbs1
        {
            get { return (_entry.PrbsOutputMask & 0x0002) != 0; }
            set { _entry.PrbsOutputMask = value ? (ushort)(_entry.PrbsOutputMask | 0x0002) : (ushort)(_entry.PrbsOutputMask & ~0x0002); }
        }
        #region Pins

        /// <summary>
        /// Each pin owns one bit of StaticOutputMask, from 0x01 for PA2 up to 0x40 for PA15. None
        /// of these properties touches bit 0x80 or the upper byte.
        /// </summary>
        public bool PA2
        {
            get { return MaskToBool(0x01); }
            set { BoolToMask(value, 0x01); }
        }

        public bool PA3
        {
            get { return MaskToBool(0x02); }
            set { BoolToMask(value, 0x02); }
        }

        public bool PA6
        {
            get { return MaskToBool(0x04); }
            set { BoolToMask(value, 0x04); }
        }

        public bool PA8
        {
            get { return MaskToBool(0x08); }
            set { BoolToMask(value, 0x08); }
        }

        public bool PA9
        {
            get { return MaskToBool(0x10); }
            set { BoolToMask(value, 0x10); }
        }

        public bool PA10
        {
            get { return MaskToBool(0x20); }
            set { BoolToMask(value, 0x20); }
        }

        public bool PA15
        {
            get { return MaskToBool(0x40); }
            set { BoolToMask(value, 0x40); }
        }
        #endregion

        private bool MaskToBool(ushort mask)
        {
            return (_entry.StaticOutputMask & mask) != 0;
        }

        /// <summary>
        /// Uses the same set-or-clear rule as the PRBS bits. No mask setter here raises a change
        /// notification, so a view sees the new bit only when it reads the property again.
        /// </summary>
        private void BoolToMask(bool value, ushort mask)
        {
            _entry.StaticOutputMask = value ? (ushort)(_entry.StaticOutputMask | mask) : (ushort)(_entry.StaticOutputMask & ~mask);
        }
    }

    /// <summary>
    /// Holds one entry's two 16-bit masks. Serialised, it takes four bytes: the PRBS mask first,
    /// then the static mask.
    /// </summary>
    public class CortecScanListEntry
    {
        public ushort PrbsOutputMask { get; set; }
        public ushort StaticOutputMask { get; set; }
    }
}
