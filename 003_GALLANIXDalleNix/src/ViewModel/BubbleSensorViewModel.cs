/*
 * Caliburn.Micro screen for a bubble sensor whose constructor ignores its model.
 */
using Caliburn.Micro;

namespace GALLANIX.DalleNix.ViewModel;

public class BubbleSensorViewModel : Screen
{
	public BubbleSensorViewModel(Model.BubbleSensor sensor)
	{
	}
}
