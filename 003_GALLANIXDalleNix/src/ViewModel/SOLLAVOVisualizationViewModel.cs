/*
 * Shows the capacitance measured by the first DuotecSensor registered with the signal manager, as
 * a value in fF and a full/empty state. Activate starts a 250 ms timer. Each tick reads four
 * ushort signals, derives the capacitance and sets Value1 and State. A failure during reading
 * stops the refresh and asks for a restart.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using SignalManagement;

namespace GALLANIX.DalleNix.ViewModel
{
    public class SOLLAVOVisualizationViewModel : Screen
    {
        private readonly ShellViewModel _shellViewModel;
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
        private string _value1;
        private string _state;

        public DuotecSensor Sensor { get; set; }

        public string Value1Text
        {
            get { return "Daltavex"; }
        }

        public string Value1
        {
            get
            {
                return (_value1);
            }

            set
            {
                // A change notification is raised only when the text actually changes.
                if (value == _value1)
                {
                    return;
                }

                _value1 = value;
                NotifyOfPropertyChange(() => Value1);
            }
        }

        public string State
        {
            get
            {
                return _state;
            }

            set
            {
                if (value == _state)
                {
                    return;
                }

                _state = value;
                NotifyOfPropertyChange(() => State);
            }
        }

        public string Title { get; }

        public SOLLAVOVisualizationViewModel(ShellViewModel svm)
        {
            _shellViewModel = svm;
            Title = "SOLLAVO unimarket";

            try
            {
                _refreshTimer = new System.Windows.Threading.DispatcherTimer();
                _refreshTimer.Interval = TimeSpan.FromMilliseconds(250);
                _refreshTimer.Tick += _refreshTimer_Tick;
                // The sensor the shell connected on its port; its measurement runs from its tile.
                Sensor = IoC.Get<ISignalManager>().SignalSources.OfType<DuotecSensor>().First();
            }
            catch (Exception e)
            {
                // When no DuotecSensor is registered, First throws, Sensor stays null, and the
                // first tick ends in the general catch below.
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Starts the 250 ms refresh.
        /// </summary>
        public void Activate()
        {
            _refreshTimer.Start();
        }

        void _refreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateVisualization();
        }

        private void UpdateVisualization()
        {
            try
            {
                // Each signal must exist and be a Signal<ushort>. First throws on a missing name,
                // and the as-cast yields null for another type; both cases land in the general
                // catch.
                ushort adc_0 = (Sensor.GetSignals().First(s => s.Name == "Adc_0") as Signal<ushort>).Value;
                ushort adc_1 = (Sensor.GetSignals().First(s => s.Name == "Adc_1") as Signal<ushort>).Value;
                ushort steps_0 = (Sensor.GetSignals().First(s => s.Name == "Steps_0") as Signal<ushort>).Value;
                ushort steps_1 = (Sensor.GetSignals().First(s => s.Name == "Steps_1") as Signal<ushort>).Value;

                // Computed in double. Example: 3021/30=100.7 and 1920/30=64 give
                // 36.7*220000/4096/2=985.6.
                double capa = (adc_1 / (double)steps_1 - adc_0 / (double)steps_0) * 220000 / 4096 / 2;
                // The value is formatted with one decimal, using the current culture's decimal
                // separator.
                Value1 = string.Format("{0:F1} fF", capa);

                // Between 970 and 980 fF inclusive, State keeps its previous value, which gives
                // hysteresis; until the first reading outside that band it stays null.
                if (capa > 980)
                {
                    State = "voll";
                }
                else if (capa < 970)
                {
                    State = "leer";
                }
            }
            catch (DivideByZeroException)
            {

            }
            catch (Exception ex)
            {
                // Stopping before the message box keeps further ticks from repeating the error
                // while the box is open.
                _refreshTimer.Stop();
                MessageBox.Show("Es ist ist folgender Fehler aufgetreten: " + ex.Message + "\nDie Anwendung muss neu gestartet werden.");
            }
        }

        public BitmapImage Image { get; }

        public void Exit()
        {
            
        }
    }
}
