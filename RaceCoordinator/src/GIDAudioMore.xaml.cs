/*
 * Fills a user control's header and five note text elements from Localization lookups keyed by
 * fixed resource names, once InitializeComponent has created those elements.
 */
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
    public partial class GIDAudioMore : UserControl {
        public GIDAudioMore() {
            InitializeComponent();

            Localization.Set(GID_Header, "GID_AudioMoreHeader");
            Localization.Set(GID_Note1, "GID_AudioMoreNote1");
            Localization.Set(GID_Note2, "GID_AudioMoreNote2");
            Localization.Set(GID_Note3, "GID_AudioMoreNote3");
            Localization.Set(GID_Note4, "GID_AudioMoreNote4");
            Localization.Set(GID_Note5, "GID_AudioMoreNote5");
        }
    }
}
