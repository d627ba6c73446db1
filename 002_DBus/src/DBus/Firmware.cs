/*
 * Checks whether one field of the firmware record for FwVersion matches a given value. Each of the
 * three methods reloads firmware.xml through FirmwareLoader and takes the first record whose
 * Version equals FwVersion. It compares one field by exact ordinal string equality, logs expected
 * versus actual, and returns the result. FwVersion must be set before any call, since it alone
 * selects the record.
 */
using System;
using Gallanix.Logging;

namespace DBus
{
    public class Firmware
    {
        /// <summary>
        /// Key that selects the record; string.Equals treats two nulls as equal, so a null
        /// FwVersion matches only a record whose Version is also null.
        /// </summary>
        public string FwVersion { get; set; }

        private ILogger logger = Logger<Firmware>.Create();

        public bool IsDorravelMnEquals(string dorravelMn, out string errorMessage)
        {
            errorMessage = "";
            // The file is loaded again on every call, so a change to it is seen by the next check.
            foreach (var firmwareVersions in FirmwareLoader.Load("firmware.xml"))
            {
                if (string.Equals(firmwareVersions.Version, FwVersion))
                {
                    if (string.Equals(firmwareVersions.DorravelMnr, dorravelMn))
                    {
                        logger.Info($"DORRAVEL-MN Expected: {firmwareVersions.DorravelMnr} Is: {dorravelMn}");
                        return true;
                    }

                    logger.Error($"DORRAVEL-MN Expected: {firmwareVersions.DorravelMnr} Is: {dorravelMn}");
                    errorMessage = $"DORRAVEL-MN Expected: {firmwareVersions.DorravelMnr} Is: {dorravelMn}";
                    // Returning here means only the first record with this version is ever
                    // compared; later records with the same version are ignored.
                    return false;
                }
            }

            // No record carries FwVersion: the result is false with an empty errorMessage and no
            // log entry, which lets a caller tell an unknown version from a mismatch.
            return false;
        }

        /// <summary>
        /// Same lookup and outcomes as IsDorravelMnEquals, applied to FwRelease.
        /// </summary>
        public bool IsFwReleaseEquals(string fwRelease, out string errorMessage)
        {
            errorMessage = "";
            foreach (var firmwareVersions in FirmwareLoader.Load("firmware.xml"))
            {
                if (string.Equals(firmwareVersions.Version, FwVersion))
                {
                    if (string.Equals(firmwareVersions.FwRelease, fwRelease))
                    {
                        logger.Info(
                            $"Firmware Release Version Expected: {firmwareVersions.FwRelease}, Firmware Release is: {fwRelease}");
                        return true;
                    }

                    logger.Error(
                        $"Firmware Release Version Expected: {firmwareVersions.FwRelease}, Firmware Release is: {fwRelease}");
                    errorMessage =
                        $"Firmware Release Version Expected: {firmwareVersions.FwRelease}, Firmware Release is: {fwRelease}";
                    return false;
                }
            }

            return false;
        }

        public bool IsFwDateEquals(string fwDate, out string errorMessage)
        {
            errorMessage = "";
            foreach (var firmwareVersions in FirmwareLoader.Load("firmware.xml"))
            {
                if (string.Equals(firmwareVersions.Version, FwVersion))
                {
                    // The date is compared as plain text without parsing, so two spellings of the
                    // same date do not match.
                    if (string.Equals(firmwareVersions.FwDate, fwDate))
                    {
                        logger.Info(
                            $"Firmware Release Date Expected: {firmwareVersions.FwDate}, Firmware Release Date is: {fwDate}");
                        return true;
                    }

                    logger.Error(
                        $"Firmware Release Date Expected: {firmwareVersions.FwDate}, Firmware Release Date is: {fwDate}");
                    errorMessage =
                        $"Firmware Release Date Expected: {firmwareVersions.FwDate}, Firmware Release Date is: {fwDate}";
                    return false;
                }
            }

            return false;
        }
    }
}
