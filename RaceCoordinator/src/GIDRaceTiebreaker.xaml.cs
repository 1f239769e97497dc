using System.Collections;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

namespace RaceCoordinator
{
  public partial class GIDRaceTiebreaker : UserControl, GIDIQuestion, System.Windows.Markup.IComponentConnector
  {
    private RaceConfig model_;
    private bool overall_;
    private bool needsAsking_;
    private GIDIQuestionResponseHandler responseHandler_;

    public GIDRaceTiebreaker(RaceConfig model, string header, string less, string label, string hint, bool overall, bool needsAsking)
    {
      model_ = model;
      overall_ = overall;
      needsAsking_ = needsAsking;
      InitializeComponent();
      SetDefaults();
      Localization.Set(GID_RHeader, header);
      Localization.Set(GID_RLess, less);
      Localization.Set(GID_RLabel, label);
      Localization.Set(GID_TiebreakerNone, "GID_RTiebreakerNone");
      Localization.Set(GID_TiebreakerAverageLapTime, "GID_RTiebreakerAverageLapTime");
      Localization.Set(GID_TiebreakerMedianLapTime, "GID_RTiebreakerMedianLapTime");
      Localization.Set(GID_TiebreakerFastestLapTime, "GID_RTiebreakerFastestLapTime");
      if (hint != null)
        Localization.Set(GID_RHint, hint);
      // The hint starts hidden even when hint text is given. Active shows it only in the overall
      // case when DropHeats is above 0.
      GID_RHint.Visibility = Visibility.Collapsed;
    }

    public void SetDefaults()
    {
      if (overall_)
      {
        // In the overall case, the default is average lap time only under lap ranking or overall
        // scoring; otherwise it is none. Heats always default to average lap time.
        if (model_.RankLap || model_.OverallScore)
        {
          GID_TiebreakerAverageLapTime.IsChecked = true;
          model_.OverallTiebreaker = 1;
        }
        else
        {
          GID_TiebreakerNone.IsChecked = true;
          model_.OverallTiebreaker = 0;
        }
      }
      else
      {
        GID_TiebreakerAverageLapTime.IsChecked = true;
        model_.HeatTiebreaker = 1;
      }
    }

    public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
    {
      // Calling SetDefaults here overwrites any earlier choice, both in the radio buttons and in
      // the model.
      SetDefaults();
      if (overall_ && model_.DropHeats > 0)
        GID_RHint.Visibility = Visibility.Visible;
      else
        GID_RHint.Visibility = Visibility.Collapsed;
      responseHandler_ = handler;
    }

    public void Deactivate(bool yesSelected)
    {
      if (yesSelected)
      {
        // The buttons are tested in order, and the first checked one wins. If none is checked, the
        // model keeps its current value.
        if (GID_TiebreakerNone.IsChecked.Value)
        {
          if (overall_)
            model_.OverallTiebreaker = 0;
          else
            model_.HeatTiebreaker = 0;
        }
        else if (GID_TiebreakerAverageLapTime.IsChecked.Value)
        {
          if (overall_)
            model_.OverallTiebreaker = 1;
          else
            model_.HeatTiebreaker = 1;
        }
        else if (GID_TiebreakerMedianLapTime.IsChecked.Value)
        {
          if (overall_)
            model_.OverallTiebreaker = 2;
          else
            model_.HeatTiebreaker = 2;
        }
        else if (GID_TiebreakerFastestLapTime.IsChecked.Value)
        {
          if (overall_)
            model_.OverallTiebreaker = 3;
          else
            model_.HeatTiebreaker = 3;
        }
      }
    }

    public void HandleYes()
    {
      responseHandler_.NextQuestion(false, true, 1);
    }

    public void HandleNo()
    {
    }

    public void HandleMore()
    {
    }

    public bool NeedsAsking()
    {
      // Example: with RankLap false, OverallScore true and needsAsking_ true, the overall question
      // is asked but the heat question is not.
      if (overall_)
      {
        if (model_.RankLap || model_.OverallScore)
          return needsAsking_;
      }
      else
      {
        if (model_.RankLap)
          return needsAsking_;
      }
      return false;
    }
  }
}
