/*
 * Previews the heat rotation that a race configuration would produce, using twenty placeholder
 * seed drivers instead of real entrants. The constructor stores the database, start directory and
 * config, localizes the header, the less text and the label, builds the placeholder list, and then
 * calls UpdateHeatView once. UpdateHeatView hands the config's rotation, scoring and grouping
 * settings to HeatView.GetModel and binds the returned DataSet to the list box.
 */
using System.Windows.Controls;

using System.Collections.Generic;

using System.Data;

namespace RaceCoordinator
{
  public partial class GIDRaceMoreRotations : UserControl, System.Windows.Markup.IComponentConnector
  {
    private Database db_;
    private string startDir_;
    private RaceConfig model_;
    private List<RaceParticpant> drivers_;
    public GIDRaceMoreRotations(Database db, string startDir, RaceConfig model, int rotationType, List<string> customHeatFiles, List<int> customSequence, string headerText, string lessText, string labelText)
    {
      this.db_ = db;
      this.startDir_ = startDir;
      this.model_ = model;
      InitializeComponent();
      Localization.Set(GID_Header, headerText);
      Localization.Set(GID_Less, lessText);
      GID_Label.Content = Localization.Get(labelText, labelText);
      drivers_ = new List<RaceParticpant>();
      // Placeholder names run from "#1 Seed" to "#20 Seed", and the third argument runs from 1 to
      // 20, so i = 0 gives "#1 Seed" with 1.
      for (int i = 0; i < 20; i++)
        drivers_.Add(new RaceParticpant(new DriverModel(db, null, 0, "#" + (i + 1).ToString() + " Seed"), null, i + 1));
      UpdateHeatView(rotationType, customHeatFiles, customSequence);
    }
    private void UpdateHeatView(int rotationType, List<string> customHeatFiles, List<int> customSequence)
    {
      DataSet ds;
      long trackId = model_.Track.Id;
      HeatView hv = new HeatView(db_);
      ds = hv.GetModel(startDir_, trackId, model_.AudioPracticeBestLapPrefix, model_.AudioPracticeLap, rotationType, model_.RepeatHeatsCount,
        model_.AddGhostCars, model_.ScoringMethod, model_.OverallAccumulate, model_.StepUp, model_.StepUpCount, customHeatFiles, customSequence, drivers_, null, false,
        model_.GroupUse, model_.GroupMaxGroups, model_.GroupBalanceSeeds, model_.GroupEmptyLanes, model_.GroupForceMultiple, model_.GroupRotateHeats, model_.ReverseHeats, false);
      // The list box's XAML bindings read the heats from this DataContext, so assigning a new
      // DataSet replaces the whole preview.
      GIDListBox.DataContext = ds;
    }
  }
}
