// Stand-in for the platform part of Caliburn.Micro (Caliburn.Micro.Platform: IWindowManager,
// WindowManager), which is not served; only Caliburn.Micro.Core is. It opens no window: a dialog's
// screen is activated and ShowDialog returns at once with no dialog result.
using System.Collections.Generic;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }

    public class WindowManager : IWindowManager
    {
        public bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            if (rootModel is IActivate activate)
            {
                activate.ActivateAsync().GetAwaiter().GetResult();
            }
            return null;
        }
    }
}
