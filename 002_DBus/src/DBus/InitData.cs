/*
 * Holds the appliance choice for one DOA number: the list of allowed appliance names and the type,
 * size and door bytes parsed from the chosen name. Setting DoaNumber swaps in the matching list
 * and reports it through ApplianceTypeChangedAction. Setting ApplianceType derives AppType,
 * AppSize and DoorId. DoorId reads DoaNumber at that moment, so DoaNumber must be set first;
 * changing it afterwards leaves DoorId as it was.
 */
using System;
using System.Collections.Generic;

namespace DBus
{
    public class InitData
    {
        private int _doaNumber;

        public int DoaNumber
        {
            private get => _doaNumber;
            set
            {
                _doaNumber = value;
                // Only 1 selects the first list; any other value, including 0, selects the second.
                ApplianceTypes = _doaNumber == 1 ? ApplianceTypesDoa1 : ApplianceTypesDoa2;
            }
        }

        private List<string> _applianceTypes = new List<string>();

        /// <summary>
        /// The constructor assigns the list before any handler can be attached, so that first
        /// change reaches no one.
        /// </summary>
        public Action<List<string>> ApplianceTypeChangedAction { get; set; }

        private List<string> ApplianceTypes
        {
            get => _applianceTypes;
            set
            {
                _applianceTypes = value;
                //Inform parent 
                ApplianceTypeChangedAction?.Invoke(_applianceTypes);
            }
        }

        /// <summary>
        /// Built anew on each read, so editing a returned list never changes what the next read
        /// returns.
        /// </summary>
        private List<string> ApplianceTypesDoa1 =>
            new List<string>()
            {
                "SDF18",
                "IWD18",
                "SDF24",
                "IWD24",
                "SDF30",
                "SDF36",
                "SDR23",
                "SDR24",
                "SDR30",
                "SDR36",
                "BM30_DOOR",
                "BM36_DOOR",
                "TRIO36_DOOR",
                "SDW18",
                "SDW24"
            };

        private List<string> ApplianceTypesDoa2 =>
            new List<string>() {"BM30_DRAWER", "BM36_DRAWER", "TRIO36_DRAWER"};

        public byte AppType { get; set; }

        public byte AppSize { get; set; }

        public byte DoorId { get; set; }

        private string _applianceType;

        public string ApplianceType
        {
            get => _applianceType;
            set
            {
                _applianceType = value;
                if (_applianceType != null)
                {
                    // Names shorter than three characters throw here, and a size part that is not
                    // digits makes byte.Parse throw.
                    switch (_applianceType.Substring(0, 3))
                    {
                        case "SDR":
                            AppType = 0;
                            AppSize = byte.Parse(_applianceType.Substring(3, 2));
                            DoorId = (byte) (DoaNumber == 1 ? 1 : 0);
                            break;
                        case "SDF":
                            AppType = 1;
                            AppSize = byte.Parse(_applianceType.Substring(3, 2));
                            DoorId = 0;
                            break;
                        case "IWD":
                            AppType = 2;
                            AppSize = byte.Parse(_applianceType.Substring(3, 2));
                            DoorId = 0;
                            break;
                        case "BM3":
                            AppType = 3;
                            // The size starts at index 2 because this prefix has only two letters:
                            // BM30_DOOR gives 30. TRIO names take index 4 instead, so
                            // TRIO36_DRAWER gives 36.
                            AppSize = byte.Parse(_applianceType.Substring(2, 2));
                            DoorId = (byte) (DoaNumber == 1 ? 1 : 0);
                            break;
                        case "TRI":
                            AppType = 4;
                            AppSize = byte.Parse(_applianceType.Substring(4, 2));
                            DoorId = (byte) (DoaNumber == 1 ? 1 : 0);
                            break;
                        case "SDW":
                            AppType = 5;
                            AppSize = byte.Parse(_applianceType.Substring(3, 2));
                            DoorId = (byte) (DoaNumber == 1 ? 1 : 0);
                            break;
                        // An unknown prefix falls back to type 1, size 18, door 0.
                        default:
                            AppType = 1;
                            AppSize = 18;
                            DoorId = 0;
                            break;
                    }
                }
            }
        }

        //Constructor
        public InitData()
        {
            ApplianceTypes = ApplianceTypesDoa1;
            // The first entry, SDF18, yields AppType 1, AppSize 18 and DoorId 0.
            ApplianceType = ApplianceTypes[0];
        }
    }
}
