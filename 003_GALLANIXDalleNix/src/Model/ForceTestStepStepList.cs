/*
 * An ordered list of force test steps that also carries a CycleCount value.
 */
using System.Collections.Generic;

namespace GALLANIX.DalleNix.Model
{
  public class ForceTestStepStepList: List<ForceTestStep>
  {
    public uint CycleCount { get; set; }
  }
}
