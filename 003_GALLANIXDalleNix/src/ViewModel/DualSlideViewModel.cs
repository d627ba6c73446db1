/*
 * Builds up to two slide view models from SlideA.xml and SlideB.xml in the configured directory,
 * once, in the constructor. A slide whose file does not exist stays null, so the view has to cope
 * with SlideA or SlideB being missing.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Properties;
using System.IO;

namespace GALLANIX.DalleNix.ViewModel
{
    public class DualSlideViewModel : Screen
    {
        public DualSlideViewModel()
        {
            DisplayName = "Device";

            string fileNameSlideA = Path.Combine(Settings.Default.ConfigurationDirectory, "SlideA.xml");

            if (File.Exists(fileNameSlideA))
            {
                SlideA = new SingleSlideViewModel(SlideConfiguration.Load(fileNameSlideA));
            }

            string fileNameSlideB = Path.Combine(Settings.Default.ConfigurationDirectory, "SlideB.xml");

            if (File.Exists(fileNameSlideB))
            {
                SlideB = new SingleSlideViewModel(SlideConfiguration.Load(fileNameSlideB));
            }
        }



        public SingleSlideViewModel SlideA { get; set; }
        public SingleSlideViewModel SlideB { get; set; }
    }
}
