/*
 * Bundles the readings of one raw sample as a bindable Caliburn.Micro Screen, keeping the 16-bit
 * fields in their raw integer types. Every setter stores the value first and then calls
 * NotifyOfPropertyChange, so listeners see the new value when notified. Setting an unchanged value
 * still raises a notification.
 */
using Caliburn.Micro;

namespace GALLANIX.DalleNix.Model.Applications.Selnobex
{
    public class RawData : Screen
    {
        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; NotifyOfPropertyChange(() => Name); }
        }

        /// <summary>
        /// DAC is signed while ADC is unsigned, so the same 16-bit pattern of all one bits reads as
        /// -1 here but as 65535 in ADC.
        /// </summary>
        private short _dac;
        public short DAC
        {
            get { return _dac; }
            set { _dac = value; NotifyOfPropertyChange(() => DAC); }
        }

        private ushort _steps;
        public ushort Steps
        {
            get { return _steps; }
            set { _steps = value; NotifyOfPropertyChange(() => Steps); }
        }

        private int _buttonNumber;
        public int ButtonNumber
        {
            get { return _buttonNumber; }
            set { _buttonNumber = value; NotifyOfPropertyChange(() => ButtonNumber); }
        }
        private int _index;
        public int Index
        {
            get { return _index; }
            set { _index = value; NotifyOfPropertyChange(() => Index); }
        }
        private double _temperature;
        public double Temperature
        {
            get { return _temperature; }
            set { _temperature = value; NotifyOfPropertyChange(() => Temperature); }
        }
        private ushort _adc;
        public ushort ADC
        {
            get { return _adc; }
            set { _adc = value; NotifyOfPropertyChange(() => ADC); }
        }
    }
}
