
/*
 * Holds display strings for one sensor's view: a title, four value labels, and texts for no tank,
 * an empty tank, a full tank and biofilm. VisualizationConfiguration serializes it with each
 * sensor.
 */
namespace GALLANIX.DalleNix.Model
{
    public class VisualizationParameters
    {
        #region Visualization Parameters

        public string Title { get; set; }
        public string Value1Text { get; set; }
        public string Value2Text { get; set; }
        public string Value3Text { get; set; }
        public string Value4Text { get; set; }

        public string NoTankText { get; set; }
        public string EmptyTankText { get; set; }
        public string FullTankText { get; set; }
        public string BiofilmText { get; set; }

        #endregion
    }
}
