/*
 * Builds the lines of sensor metadata written with a log as "Key:\tValue" strings. Generate picks
 * a generator by the runtime type of Sensor. A DaltavexSensor yields its serial number, software
 * name and version, configuration values and scan list entries. A DuotecSensor, any other type or
 * a null Sensor yields an empty list.
 */
using GALLANIX.DalleNix.Model;
using System.Collections.Generic;

namespace GALLANIX.DalleNix.ViewModel
{
    public class LoggingMetadataGenerator
    {
        public IDaltavexSensor Sensor { get; set; }

        public List<string> Generate()
        {
            // The "is" test is false for null, so an unset Sensor falls through to the empty list.
            if (Sensor is DaltavexSensor)
            {
                return GenerateDaltavex(Sensor as DaltavexSensor);
            }else if (Sensor is DuotecSensor)
            {
                return GenerateDuoTec(Sensor as DuotecSensor);
            }
            else
            {
                return new List<string>();
            }
        }

        private List<string> GenerateDuoTec(DuotecSensor sensor)
        {
            return new List<string>();
        }

        public List<string> GenerateDaltavex(DaltavexSensor sensor)
        {
            List<string> metaData = new List<string>();
            // Pads the serial number to at least five digits, for example 42 is written as
            // "00042"; longer numbers are not cut.
            metaData.Add(string.Format("SerialNumber:\t{0:00000}", sensor.SerialNumber));
            metaData.Add("SoftwareName:\t" + sensor.SoftwareName);
            metaData.Add("SoftwareVersion:\t" +sensor.SoftwareVersionString);
            metaData.Add(string.Format("TimerPeriod:\t{0}", sensor.DaltavexConfiguration.TimerPeriod));
            metaData.Add(string.Format("MaximumSteps:\t{0}", sensor.DaltavexConfiguration.MaximumSteps));
            metaData.Add(string.Format("TimerPeriod:\t{0}", sensor.DaltavexConfiguration.TimerPeriod));
            metaData.Add(string.Format("CSum:\t{0}", sensor.DaltavexConfiguration.CSum));
            metaData.Add(string.Format("CSumUnit:\t{0}", sensor.DaltavexConfiguration.CSumUnit));
            metaData.Add(string.Format("AdcLevelCompensate:\t{0}", sensor.DaltavexConfiguration.AdcLevelCompensate));
            metaData.Add(string.Format("AdcLevelStop:\t{0}", sensor.DaltavexConfiguration.AdcLevelStop));
            metaData.Add(string.Format("DacStepPercent:\t{0}", sensor.DaltavexConfiguration.DacStepPercent));
            metaData.Add(string.Format("DischargeTicks:\t{0}", sensor.DaltavexConfiguration.DischargeTicks));
            metaData.Add(string.Format("K1DischargeTicks:\t{0}", sensor.DaltavexConfiguration.K1DischargeTicks));
            metaData.Add(string.Format("K3DacStepPercent:\t{0}", sensor.DaltavexConfiguration.K3DacStepPercent));
            metaData.Add(string.Format("K3DischargeTicks:\t{0}", sensor.DaltavexConfiguration.K3DischargeTicks));
            metaData.Add(string.Format("K3SettlingTicks:\t{0}", sensor.DaltavexConfiguration.K3SettlingTicks));
            // The length line comes before the entries, so a reader knows how many "Scanlist[i]"
            // lines follow.
            metaData.Add(string.Format("ScanlistLength:\t{0}", sensor.ScanList.Length));
            // The loop is bounded by ScanList.Length, so Entries must hold at least that many
            // items. Entry 0 is written as "Scanlist[0]:\t" followed by its ToString text.
            for(int i=0;i<sensor.ScanList.Length;i++)
            {
                metaData.Add(string.Format("Scanlist[{0}]:\t{1}",i,sensor.ScanList.Entries[i].ToString()));
            }
            return metaData;
        }
    }
}
