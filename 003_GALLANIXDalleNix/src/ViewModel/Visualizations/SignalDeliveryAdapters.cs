/*
 * Holds settings objects and a trigger adapter. FairDemoConfiguration groups COM port names and
 * per-sensor configuration objects for a Cortec and a Daltavex tank sensor and fill-level sensor.
 * DaltavexConfiguration and CortecConfiguration are plain value holders, and no code here reads
 * them. SensorTriggerAdapter turns ITriggerSink.Trigger calls into a call of whatever delegate is
 * assigned.
 */
namespace GALLANIX.DalleNix.ViewModel.Visualizations
{
    using System;

    using SignalManagement;

    public class FairDemoConfiguration
    {
        public string ComPortCortecTankSensor { get; set; }

        public string ComPortCortecFillLevelSensor { get; set; }

        public string ComPortDaltavexTankSensor { get; set; }

        public string ComPortDaltavexFillLevelSensor { get; set; }

        /// <summary>
        /// The nested configuration properties start as null and must be assigned before they are
        /// read.
        /// </summary>
        public DaltavexConfiguration DaltavexTankSensorConfiguration { get; set; }

        public DaltavexConfiguration DaltavexFillLevelSensorConfiguration { get; set; }

        public CortecConfiguration CortecTankSensorConfiguration { get; set; }

        public CortecConfiguration CortecFillLevelSensorConfiguration { get; set; }
    }

    public class DaltavexConfiguration
    {
        public float FactorCTII63 { get; set; }

        public float FactorCTIV { get; set; }

        public int CalOffset3 { get; set; }

        public int CalOffset0 { get; set; }

        public int TankThreshold { get; set; }
    }

    public class CortecConfiguration
    { 
        public int T0 { get; set; }

        public int CortecTempOffset { get; set; }

        public int CortecTranOffset { get; set; }

        public float CortecThresholdAbs { get; set; }

        public float CortecEmpty { get; set; }

        public float CortecNoTank { get; set; }

        public float CortecThreshold0 { get; set; }

        public float CortecThreshold1 { get; set; }

        public float CortecThreshold2 { get; set; }

        public float CortecThreshold3 { get; set; }

        public float CortecThreshold4 { get; set; }

        public float CortecThreshold5 { get; set; }

        public float CortecThreshold6 { get; set; }

        public float CortecThreshold7 { get; set; }

        public float CortecThreshold8 { get; set; }

        public float CortecThreshold9 { get; set; }

        public float CortecThreshold10 { get; set; }

        public float CortecReferenceComp { get; set; }
    }


    public class SensorTriggerAdapter : ITriggerSink
    {
        public void Trigger()
        {
            // The null-conditional call makes Trigger do nothing until an action is set. When set,
            // the action runs on the caller's thread.
            TriggerAction?.Invoke();
        }

        /// <summary>
        /// Assigning a new action replaces the previous one, so only one handler runs per trigger.
        /// </summary>
        public Action TriggerAction { get; set; }
    }
}
