/*
 * A wizard question that offers one ranking mode, fixed by type_ at construction: lap-based,
 * fastest-lap or total-time. The constructor applies lap-based defaults to the model whatever
 * type_ is. Active saves the handler and, in opaque mode, shows the No button and relabels Yes.
 * When Deactivate runs with yes selected, it makes the chosen mode the only rank flag that is set.
 * HandleYes and HandleNo both advance with the same call.
 */
using System.Collections;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

namespace RaceCoordinator
{
  public partial class GIDRaceScoring : UserControl, GIDIQuestion, System.Windows.Markup.IComponentConnector
  {
    /// <summary>
    /// These codes are compared against type_. Any value other than 0 or 1 falls through to
    /// total-time ranking.
    /// </summary>
    public static int LAP_BASED_ = 0;
    public static int FASTEST_LAP_BASED_ = 1;
    public static int TOTAL_TIME_BASED_ = 2;

    private Database db_;
    private RaceConfig model_;
    private int type_;
    private bool needsAsking_;
    private GIDIQuestionResponseHandler responseHandler_;

    public GIDRaceScoring(Database db, RaceConfig model, string headerText, string lessText, int type, bool needsAsking)
    {
      db_ = db;
      model_ = model;
      type_ = type;
      needsAsking_ = needsAsking;
      InitializeComponent();
      SetDefaults();
      Localization.Set(GID_RHeader, headerText);
      Localization.Set(GID_RLess, lessText);
    }

    public void SetDefaults()
    {
      // Until a Deactivate with yes selected, the model ranks by laps even when type_ asks for
      // something else.
      model_.RankLap = true;
      model_.RankFastestLap = false;
      model_.RankTotalTime = false;
    }

    public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
    {
      responseHandler_ = handler;
      if (opaque)
      {
        // The table must hold Button entries under "no" and "yes", or the cast or the property
        // access fails.
        Button noButton = (Button)actionButtons["no"];
        noButton.Visibility = Visibility.Visible;
        Button yesButton = (Button)actionButtons["yes"];
        yesButton.Content = Localization.Get("GID_DialogYes", "Yes");
      }
    }

    public void Deactivate(bool yesSelected)
    {
      // Each branch sets exactly one of the three flags. A No answer leaves whatever flags were
      // already in the model.
      if (yesSelected)
      {
        if (type_ == LAP_BASED_)
        {
          model_.RankLap = true;
          model_.RankFastestLap = false;
          model_.RankTotalTime = false;
        }
        else if (type_ == FASTEST_LAP_BASED_)
        {
          model_.RankLap = false;
          model_.RankFastestLap = true;
          model_.RankTotalTime = false;
        }
        else
        {
          model_.RankLap = false;
          model_.RankFastestLap = false;
          model_.RankTotalTime = true;
        }
      }
    }

    public void HandleYes()
    {
      responseHandler_.NextQuestion(true, false, 1);
    }

    public void HandleNo()
    {
      // This makes the same NextQuestion call as HandleYes.
      responseHandler_.NextQuestion(true, false, 1);
    }

    public void HandleMore()
    {
    }

    public bool NeedsAsking()
    {
      return needsAsking_;
    }
  }
}
