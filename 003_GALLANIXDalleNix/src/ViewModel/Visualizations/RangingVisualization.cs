/*
 * Drives an 8 by 8 grid of TilesViewModel entries as a short animation for each gesture the
 * RangingSensor reports. The constructor takes the first RangingSensor from the signal manager's
 * sources, initialises it, builds 64 tiles, starts a 50 ms DispatcherTimer, starts the sensor and
 * attaches GestureDetected. GestureDetected only records the gesture code and restarts an
 * eight-tick countdown. The timer tick reads that state, paints the pattern for the current step
 * and clears the whole grid once the countdown is zero. Tile index is row * 8 + column throughout.
 */
using GALLANIX.DalleNix.Model;
using System;
using System.Timers;
using System.Windows.Threading;

using Gallanix.Logging;
using System.Collections.ObjectModel;
using System.Linq;

namespace GALLANIX.DalleNix.ViewModel.Visualizations
{
    public class RangingVisualizationViewModel : Caliburn.Micro.Screen
    {
        RangingSensor _sensor;

        private readonly DispatcherTimer _refreshTimer;

        /// <summary>
        /// Remaining animation ticks: 8 after a gesture, counted down once per tick.
        /// </summary>
        int _gestureDisplayTicks = 0;
        /// <summary>
        /// Gesture to animate. It is 0 before any gesture and keeps its last value after the
        /// animation ends.
        /// </summary>
        int _gestureCode = 0;
        /// <summary>
        /// Animation step, counted up while _gestureDisplayTicks counts down, so the two sum to 8
        /// during an animation.
        /// </summary>
        int _prescaler = 0;

        public RangingVisualizationViewModel(ShellViewModel shellViewModel)
        {
            // The sensor the shell connected on its port; it registers itself when created.
            _sensor = Caliburn.Micro.IoC.Get<SignalManagement.ISignalManager>().SignalSources.OfType<RangingSensor>().First();
            _sensor.Init();

            // Creates tiles 0 to 63 in index order, so Tiles[row * 8 + column] addresses a cell.
            for (int i = 0; i < 8 * 8; i++)
            {
                Tiles.Add(new TilesViewModel() { Index = i }); ;
            }

            _refreshTimer = new DispatcherTimer();
            // At 50 ms per tick, an eight-step animation lasts about 400 ms.
            _refreshTimer.Interval = TimeSpan.FromMilliseconds(50);
            _refreshTimer.Tick += _refreshTimer_Tick;
            _refreshTimer.Start();

            _sensor.Start();

            _sensor.GestureDetected += GestureDetected; 
        }

        /// <summary>
        /// Resets the step to 0 and the countdown to 8. A gesture arriving mid-animation restarts
        /// from the first step, and tiles already lit stay lit until overwritten or cleared.
        /// </summary>
        void GestureDetected(int code)
        {
            _gestureCode = code;
            _prescaler = 0;
            _gestureDisplayTicks = 8;
        }

        public ObservableCollection<TilesViewModel> Tiles { get; set; } = new ObservableCollection<TilesViewModel>();

        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            // Advances one step per tick while the countdown runs. Once it reaches 0, both
            // counters stop and _prescaler stays at 8.
            if (_gestureDisplayTicks > 0)
            {
                _prescaler++;
                _gestureDisplayTicks--;
            }

            // Left-to-right sweep along rows 3 and 4: columns 0 to _prescaler get
            // _gestureDisplayTicks + i. Example at step 3: ticks is 5, so columns 0 to 3 get 5, 6,
            // 7 and 8; the leading column is always 8 and older columns are dimmer.
            if (_gestureCode == 1)
            {
                for (int i = 0; i <= _prescaler; i++)
                {
                    Tiles[(3 * 8) + i].Intensity = _gestureDisplayTicks + i;
                    Tiles[(4 * 8) + i].Intensity = _gestureDisplayTicks + i;
                }
            }
            else if (_gestureCode == 2)
            {
                // Mirror of gesture 1: using column 7 - i, the sweep runs from column 7 toward
                // column 0 with the same intensities.
                for (int i = 0; i <= _prescaler; i++)
                {
                    Tiles[(3 * 8) + (7 - i)].Intensity = _gestureDisplayTicks + i;
                    Tiles[(4 * 8) + (7 - i)].Intensity = _gestureDisplayTicks + i;
                }
            }
            else if (_gestureCode == 3)
            {
                // Gesture 3 animates twelve tiles forming a ring: (1,3), (1,4), (2,5), (3,6),
                // (4,6), (5,5), (6,4), (6,3), (5,2), (4,1), (3,1), (2,2) as (row, column). Steps 1
                // to 6 each set all twelve by hand. The value 10 moves further along this list at
                // each step, from (1,4) at step 1 to (2,2) at step 6; tiles behind it hold lower
                // values and tiles not yet reached are 0.
                switch (_prescaler)
                {
                    case 1:
                        Tiles[1 * 8 + 3].Intensity = 9;
                        Tiles[1 * 8 + 4].Intensity = 10;

                        Tiles[2 * 8 + 5].Intensity = 0;
                        Tiles[3 * 8 + 6].Intensity = 0;
                        Tiles[4 * 8 + 6].Intensity = 0;
                        Tiles[5 * 8 + 5].Intensity = 0;
                        Tiles[6 * 8 + 4].Intensity = 0;
                        Tiles[6 * 8 + 3].Intensity = 0;
                        Tiles[5 * 8 + 2].Intensity = 0;
                        Tiles[4 * 8 + 1].Intensity = 0;
                        Tiles[3 * 8 + 1].Intensity = 0;
                        Tiles[2 * 8 + 2].Intensity = 0;
                        break;

                    case 2:
                        Tiles[1 * 8 + 3].Intensity = 7;
                        Tiles[1 * 8 + 4].Intensity = 8;

                        Tiles[2 * 8 + 5].Intensity = 9;
                        Tiles[3 * 8 + 6].Intensity = 10;

                        Tiles[4 * 8 + 6].Intensity = 0;
                        Tiles[5 * 8 + 5].Intensity = 0;
                        Tiles[6 * 8 + 4].Intensity = 0;
                        Tiles[6 * 8 + 3].Intensity = 0;
                        Tiles[5 * 8 + 2].Intensity = 0;
                        Tiles[4 * 8 + 1].Intensity = 0;
                        Tiles[3 * 8 + 1].Intensity = 0;
                        Tiles[2 * 8 + 2].Intensity = 0;
                        break;

                    case 3:
                        Tiles[1 * 8 + 3].Intensity = 5;
                        Tiles[1 * 8 + 4].Intensity = 6;

                        Tiles[2 * 8 + 5].Intensity = 7;
                        Tiles[3 * 8 + 6].Intensity = 8;

                        Tiles[4 * 8 + 6].Intensity = 9;
                        Tiles[5 * 8 + 5].Intensity = 10;
                        Tiles[6 * 8 + 4].Intensity = 0;
                        Tiles[6 * 8 + 3].Intensity = 0;
                        Tiles[5 * 8 + 2].Intensity = 0;
                        Tiles[4 * 8 + 1].Intensity = 0;
                        Tiles[3 * 8 + 1].Intensity = 0;
                        Tiles[2 * 8 + 2].Intensity = 0;
                        break;

                    case 4:
                        Tiles[1 * 8 + 3].Intensity = 2;
                        Tiles[1 * 8 + 4].Intensity = 3;

                        Tiles[2 * 8 + 5].Intensity = 4;
                        Tiles[3 * 8 + 6].Intensity = 5;
                        Tiles[4 * 8 + 6].Intensity = 5;
                        Tiles[5 * 8 + 5].Intensity = 6;
                        
                        Tiles[6 * 8 + 4].Intensity = 7;
                        Tiles[6 * 8 + 3].Intensity = 8;
                        Tiles[5 * 8 + 2].Intensity = 9;
                        Tiles[4 * 8 + 1].Intensity = 10;

                        Tiles[3 * 8 + 1].Intensity = 0;
                        Tiles[2 * 8 + 2].Intensity = 0;
                        break;

                    case 5:
                        Tiles[1 * 8 + 3].Intensity = 1;
                        Tiles[1 * 8 + 4].Intensity = 2;

                        Tiles[2 * 8 + 5].Intensity = 3;
                        Tiles[3 * 8 + 6].Intensity = 4;
                        Tiles[4 * 8 + 6].Intensity = 5;
                        Tiles[5 * 8 + 5].Intensity = 5;

                        Tiles[6 * 8 + 4].Intensity = 6;
                        Tiles[6 * 8 + 3].Intensity = 7;
                        Tiles[5 * 8 + 2].Intensity = 8;
                        Tiles[4 * 8 + 1].Intensity = 9;
                        Tiles[3 * 8 + 1].Intensity = 10;

                        Tiles[2 * 8 + 2].Intensity = 0;
                        break;

                    case 6:
                        Tiles[1 * 8 + 3].Intensity = 1;
                        Tiles[1 * 8 + 4].Intensity = 1;

                        Tiles[2 * 8 + 5].Intensity = 2;
                        Tiles[3 * 8 + 6].Intensity = 3;
                        Tiles[4 * 8 + 6].Intensity = 4;
                        Tiles[5 * 8 + 5].Intensity = 5;

                        Tiles[6 * 8 + 4].Intensity = 5;
                        Tiles[6 * 8 + 3].Intensity = 6;
                        Tiles[5 * 8 + 2].Intensity = 7;
                        Tiles[4 * 8 + 1].Intensity = 8;
                        Tiles[3 * 8 + 1].Intensity = 9;
                        Tiles[2 * 8 + 2].Intensity = 10;
                        break;
                    // Steps 7 and 8, and every tick after the animation, blank the ring.
                    default:
                        Tiles[1 * 8 + 3].Intensity = 0;
                        Tiles[1 * 8 + 4].Intensity = 0;

                        Tiles[2 * 8 + 5].Intensity = 0;
                        Tiles[3 * 8 + 6].Intensity = 0;
                        Tiles[4 * 8 + 6].Intensity = 0;
                        Tiles[5 * 8 + 5].Intensity = 0;
                        Tiles[6 * 8 + 4].Intensity = 0;
                        Tiles[6 * 8 + 3].Intensity = 0;
                        Tiles[5 * 8 + 2].Intensity = 0;
                        Tiles[4 * 8 + 1].Intensity = 0;
                        Tiles[3 * 8 + 1].Intensity = 0;
                        Tiles[2 * 8 + 2].Intensity = 0;
                        break;
                }        
            }            
            else if (_gestureCode == 4)
            {
                // Gesture 4 uses the same ring but runs the other way round the list: 10 sits on
                // (1,3) at step 1, (3,1) at step 2, (5,2) at step 3, (6,4) at step 4, (3,6) at
                // step 5 and (2,5) at step 6.
                switch (_prescaler)
                {
                    case 1:
                        Tiles[1 * 8 + 3].Intensity = 10;
                        Tiles[1 * 8 + 4].Intensity = 9;

                        Tiles[2 * 8 + 5].Intensity = 0;
                        Tiles[3 * 8 + 6].Intensity = 0;
                        Tiles[4 * 8 + 6].Intensity = 0;
                        Tiles[5 * 8 + 5].Intensity = 0;
                        Tiles[6 * 8 + 4].Intensity = 0;
                        Tiles[6 * 8 + 3].Intensity = 0;
                        Tiles[5 * 8 + 2].Intensity = 0;
                        Tiles[4 * 8 + 1].Intensity = 0;
                        Tiles[3 * 8 + 1].Intensity = 0;
                        Tiles[2 * 8 + 2].Intensity = 0;
                        break;

                    case 2:
                        Tiles[1 * 8 + 3].Intensity = 8;
                        Tiles[1 * 8 + 4].Intensity = 7;

                        Tiles[2 * 8 + 5].Intensity = 0;
                        Tiles[3 * 8 + 6].Intensity = 0;
                        Tiles[4 * 8 + 6].Intensity = 0;
                        Tiles[5 * 8 + 5].Intensity = 0;
                        Tiles[6 * 8 + 4].Intensity = 0;
                        Tiles[6 * 8 + 3].Intensity = 0;
                        Tiles[5 * 8 + 2].Intensity = 0;
                        Tiles[4 * 8 + 1].Intensity = 0;
                        Tiles[3 * 8 + 1].Intensity = 10;
                        Tiles[2 * 8 + 2].Intensity = 9;
                        break;

                    case 3:
                        Tiles[1 * 8 + 3].Intensity = 6;
                        Tiles[1 * 8 + 4].Intensity = 5;

                        Tiles[2 * 8 + 5].Intensity = 0;
                        Tiles[3 * 8 + 6].Intensity = 0;
                        Tiles[4 * 8 + 6].Intensity = 0;
                        Tiles[5 * 8 + 5].Intensity = 0;
                        Tiles[6 * 8 + 4].Intensity = 0;
                        Tiles[6 * 8 + 3].Intensity = 0;
                        Tiles[5 * 8 + 2].Intensity = 10;
                        Tiles[4 * 8 + 1].Intensity = 9;

                        Tiles[3 * 8 + 1].Intensity = 8;
                        Tiles[2 * 8 + 2].Intensity = 7;
                        break;

                    case 4:
                        Tiles[1 * 8 + 3].Intensity = 5;
                        Tiles[1 * 8 + 4].Intensity = 4;

                        Tiles[2 * 8 + 5].Intensity = 0;
                        Tiles[3 * 8 + 6].Intensity = 0;
                        Tiles[4 * 8 + 6].Intensity = 0;
                        Tiles[5 * 8 + 5].Intensity = 0;
                        Tiles[6 * 8 + 4].Intensity = 10;
                        Tiles[6 * 8 + 3].Intensity = 9;
                        Tiles[5 * 8 + 2].Intensity = 8;
                        Tiles[4 * 8 + 1].Intensity = 7;

                        Tiles[3 * 8 + 1].Intensity = 6;
                        Tiles[2 * 8 + 2].Intensity = 5;
                        break;

                    case 5:
                        Tiles[1 * 8 + 3].Intensity = 2;
                        Tiles[1 * 8 + 4].Intensity = 1;

                        Tiles[2 * 8 + 5].Intensity = 0;
                        Tiles[3 * 8 + 6].Intensity = 10;
                        Tiles[4 * 8 + 6].Intensity = 9;
                        Tiles[5 * 8 + 5].Intensity = 8;
                        Tiles[6 * 8 + 4].Intensity = 7;
                        Tiles[6 * 8 + 3].Intensity = 6;
                        Tiles[5 * 8 + 2].Intensity = 5;
                        Tiles[4 * 8 + 1].Intensity = 5;

                        Tiles[3 * 8 + 1].Intensity = 4;
                        Tiles[2 * 8 + 2].Intensity = 3;
                        break;

                    case 6:
                        Tiles[1 * 8 + 3].Intensity = 1;
                        Tiles[1 * 8 + 4].Intensity = 0;

                        Tiles[2 * 8 + 5].Intensity = 10;
                        Tiles[3 * 8 + 6].Intensity = 9;
                        Tiles[4 * 8 + 6].Intensity = 8;
                        Tiles[5 * 8 + 5].Intensity = 7;
                        Tiles[6 * 8 + 4].Intensity = 6;
                        Tiles[6 * 8 + 3].Intensity = 5;
                        Tiles[5 * 8 + 2].Intensity = 5;
                        Tiles[4 * 8 + 1].Intensity = 4;

                        Tiles[3 * 8 + 1].Intensity = 3;
                        Tiles[2 * 8 + 2].Intensity = 2;
                        break;

                    // Same blanking as gesture 3 for steps outside 1 to 6.
                    default:
                        Tiles[1 * 8 + 3].Intensity = 0;
                        Tiles[1 * 8 + 4].Intensity = 0;

                        Tiles[2 * 8 + 5].Intensity = 0;
                        Tiles[3 * 8 + 6].Intensity = 0;
                        Tiles[4 * 8 + 6].Intensity = 0;
                        Tiles[5 * 8 + 5].Intensity = 0;
                        Tiles[6 * 8 + 4].Intensity = 0;
                        Tiles[6 * 8 + 3].Intensity = 0;
                        Tiles[5 * 8 + 2].Intensity = 0;
                        Tiles[4 * 8 + 1].Intensity = 0;
                        Tiles[3 * 8 + 1].Intensity = 0;
                        Tiles[2 * 8 + 2].Intensity = 0;
                        break;
                }
            }
            else if (_gestureCode == 5)
            {
                // Upward sweep in columns 3 and 4 starting from row 7. Rows 7 down to 8 -
                // _prescaler are lit, one fewer than gestures 1 and 2 light, so the leading tile
                // gets 7. Example at step 2: rows 7 and 6 get 6 and 7.
                for (int i = 0; i <= _prescaler - 1; i++)
                {
                    Tiles[(7 * 8 + 3) - (i * 8)].Intensity = _gestureDisplayTicks + i;
                    Tiles[(7 * 8 + 4) - (i * 8)].Intensity = _gestureDisplayTicks + i;
                }
            }
            else if (_gestureCode == 6)
            {
                // Downward counterpart of gesture 5: rows 0 to _prescaler - 1 in columns 3 and 4
                // get the same intensities.
                for (int i = 0; i <= _prescaler - 1; i++)
                {
                    Tiles[3 + (i * 8)].Intensity = _gestureDisplayTicks + i;
                    Tiles[4 + (i * 8)].Intensity = _gestureDisplayTicks + i;
                }
            }

            // Zeroes every tile whenever the countdown is 0. This covers the tick that ends an
            // animation, so the step-8 pattern is overwritten in the same tick, and every idle
            // tick, including those before any gesture. Codes other than 1 to 6 draw nothing
            // before this.
            if (_gestureDisplayTicks == 0)
            {
                for (int i = 0; i < (8 * 8); i++)
                {
                    Tiles[i].Intensity = 0;
                }
            }
        }
    }
}
