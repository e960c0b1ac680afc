// Stand-in for HTA_NET.HTAPanelNotify, an outside notice-panel control: a plain Panel with the
// progress bar field the program fills (cPBar, null until the program sets it).
using System.Windows.Forms;

namespace HTA_NET
{
    public class HTAPanelNotify : Panel
    {
        public ProgressBar cPBar;
    }
}
