namespace GALLANIX.DalleNix.ViewModel.Fenririo
{
    /// <summary>
    /// Plain data holder. Fcomp2Obj and Fcomp3Obj have the same shape and differ only in which
    /// compensated force value their first property carries.
    /// </summary>
    public class Fcomp1Obj
    {
        /// <summary>
        /// Nur Kraftkomponente aus der Frequenz berechnet
        /// </summary>
        public double Fcomp1 { get; set; }
        /// <summary>
        /// aus den Ei-Gen-Frequenzänderung berechnet
        /// </summary>
        public double Fres { get; set; }
        public double T { get; set; }
    }

    public class Fcomp2Obj
    {
        /// <summary>
        /// Nur Kraftkomponente aus der Frequenz berechnet (mit Bias-Kompensantion)
        /// </summary>
        public double Fcomp2 { get; set; }
        /// <summary>
        /// aus den Ei-Gen-Frequenzänderung berechnet
        /// </summary>
        public double Fres { get; set; }
        public double T { get; set; }
    }

    public class Fcomp3Obj
    {
        /// <summary>
        /// Nur Kraftkomponente aus der Frequenz berechnet (mit Bias-Kompensantion und direktem Temperatureinfluss im Frequenzsignal Kompensation)
        /// </summary>
        public double Fcomp3 { get; set; }
        /// <summary>
        /// aus den Ei-Gen-Frequenzänderung berechnet
        /// </summary>
        public double Fres { get; set; }
        public double T { get; set; }
    }
}
