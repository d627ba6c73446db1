/*
 * Question dialog: the caller sets Question and a default Answer, shows the dialog, then reads
 * Result, which Ok sets true and Cancel sets false before each requests closing.
 */
using Caliburn.Micro;

namespace GALLANIX.DalleNix.ViewModel
{
    public class TextInputDialogViewModel : Screen
    {
        public TextInputDialogViewModel()
        {
            DisplayName = "";
        }

        public string Question { get; set; }
        public string Answer { get; set; }
        public bool Result { get; set; }

        public void Ok()
        {
            Result = true;
            TryCloseAsync();
        }

        public void Cancel()
        {
            Result = false;
            TryCloseAsync();
        }
    }
}
