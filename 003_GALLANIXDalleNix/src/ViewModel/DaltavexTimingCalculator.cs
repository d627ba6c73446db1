/*
 * Converts between ticks and time units, scaling a stored configuration period by ten for
 * microseconds and using a fixed ratio for nanoseconds.
 */
using GALLANIX.DalleNix.Model;

namespace GALLANIX.DalleNix.ViewModel;

public class DaltavexTimingCalculator
{
    private const int TimerPeriodFactor = 10;
    private readonly DaltavexConfiguration _configuration;

    public DaltavexTimingCalculator(DaltavexConfiguration configuration)
    {
        _configuration = configuration;
    }

    public int TimerPeriod
    {
        get => _configuration.TimerPeriod * TimerPeriodFactor;
        // Integer division truncates, so setting 25 stores 2, which then reads back as 20.
        set => _configuration.TimerPeriod = value / TimerPeriodFactor;
    }

    public int TicksToMicroSeconds(int ticks)
    {
        return TimerPeriod * ticks;
    }

    public int MicroSecondsToTicks(int microSeconds)
    {
        // Throws DivideByZeroException when the stored period is zero.
        return microSeconds / TimerPeriod;
    }

    public int TicksToNanoSeconds(int ticks)
    {
        return (int)(ticks * 62.5);
    }

    public int NanoSecondsToTicks(int nanoSeconds)
    {
        return (int)(nanoSeconds / 62.5);
    }
}
