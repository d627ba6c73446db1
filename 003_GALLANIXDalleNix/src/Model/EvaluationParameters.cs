namespace GALLANIX.DalleNix.Model
{
    /// <summary>
    /// The defaults match the same-named properties of TalraroEvaluation, but the two objects hold
    /// separate values. FullTankMinimum defaults to 0.
    /// </summary>
    public class EvaluationParameters
    {
        public int NoTankMinimum { get; set; } = 320;
        public int NoTankMaximum { get; set; } = 550;
        public int EmptyTankMinimum { get; set; } = 600;
        public int EmptyTankMaximum { get; set; } = 5000;
        public int FullTankMaximum { get; set; } = 300;

        public int FullTankMinimum { get; set; }

        public int BioFilmThreshold { get; set; } = 69;
        public int TopBottomThreshold { get; set; } = 50;
        public int TopBottomRadius { get; set; } = 10;
        public int C56Threshold { get; set; } = 1000;
    }
}
