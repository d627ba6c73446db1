/*
 * Dialog model: the caller fills ScanLists, the view sets SelectedScanList, and Ok or Cancel
 * records Result before asking Caliburn.Micro to close the screen.
 */
using System.Collections.Generic;
using Caliburn.Micro;

namespace GALLANIX.DalleNix.ViewModel
{
  public class ScanListSelectionViewModel : Screen
  {
    #region Properties
    public List<string> ScanLists { get; set; }
    public string SelectedScanList { get; set; }
    #endregion

    #region BestaetigenCommand
    public void Ok()
    {
      Result = true;
      TryCloseAsync();
    }
    #endregion

    #region AbbrechenCommand
    public void Cancel()
    {
      Result = false;
      TryCloseAsync();
    }
    #endregion

    public bool Result { get; set; }
  }

}
