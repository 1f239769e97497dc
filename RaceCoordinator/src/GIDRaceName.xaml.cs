/*
 * Collects the race name for the wizard and stores it in the RaceConfig. When linked_ is true,
 * SetDefaults keeps the config's current name and no uniqueness check is made. Otherwise the name
 * starts empty and must differ from every name that db_.GetRaces returns. Active reloads the text
 * box from the model and saves the response handler. HandleYes validates the name, shows a
 * localized warning and stays on this question when a check fails, and otherwise writes the name
 * and advances. Active must run before HandleYes, because the handler is set there.
 */
using System.Collections;

using System.IO;

using System.Windows;
using System.Windows.Controls;

using System.Data;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using UserControl = System.Windows.Controls.UserControl;

namespace RaceCoordinator
{
  public partial class GIDRaceName : UserControl, GIDIQuestion, System.Windows.Markup.IComponentConnector
  {
    private Database db_;
    private RaceConfig model_;
    private bool linked_;
    private GIDIQuestionResponseHandler responseHandler_;

    public GIDRaceName(Database db, RaceConfig model, bool linked)
    {
      db_ = db;
      model_ = model;
      linked_ = linked;
      InitializeComponent();
      Localization.Set(GID_DNameHeader, "GID_RNameHeader");
      Localization.Set(GID_DNameLess, "GID_RNameLess");
      GID_DNameName.Content = Localization.Get("GID_RNameName", "GID_RNameName");
    }

    public void SetDefaults()
    {
      if (linked_)
        Value.Text = model_.RaceName;
      else
        Value.Text = "";
      // Writing the text back keeps the model equal to the box, so an unlinked config starts with
      // an empty name.
      model_.RaceName = Value.Text;
    }

    public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
    {
      Value.Text = model_.RaceName;
      Value.Focus();
      responseHandler_ = handler;
    }

    public void Deactivate(bool yesSelected)
    {
    }

    public void HandleYes()
    {
      char[] pathInvalids = System.IO.Path.GetInvalidPathChars();
      char[] fileNameInvalids = System.IO.Path.GetInvalidFileNameChars();
      // The empty check returns first, so an empty name never reaches the character or uniqueness
      // checks.
      if (Value.Text.Length <= 0)
      {
        string errorText = Localization.Get("GID_RNameEmptyError", "GID_RNameEmptyError");
        string errorCaption = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");
        MessageBox.Show(errorText, errorCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }

      // A name is rejected if it holds any character from either set, for example a '/' or a '?'
      // in the name.
      if (Value.Text.IndexOfAny(pathInvalids) >= 0 || Value.Text.IndexOfAny(fileNameInvalids) >= 0)
      {
        string errorText = Localization.Get("GID_RNameInvalidCharError", "GID_RNameInvalidCharError");
        string errorCaption = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");
        MessageBox.Show(errorText, errorCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }
      
      if (!linked_)
      {
        DataSet ds;
        db_.GetRaces(out ds);
        foreach (DataRow dr in ds.Tables[0].Rows)
        {
          string val = Database.RowKeyToString(dr, "Name");
          // The string CompareTo is culture-sensitive and case-sensitive, so "Heat" and "heat"
          // count as different names and the second one passes.
          if (val.CompareTo(Value.Text) == 0)
          {
            string errorText = Localization.Get("GID_RNameUniqueError", "GID_RNameUniqueError");
            string errorCaption = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");
            MessageBox.Show(errorText, errorCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
          }
        }
      }
      
      model_.RaceName = Value.Text;
      // The response handler is null until Active has run, so calling this before Active throws.
      responseHandler_.NextQuestion(true, true, 1);
    }

    public void HandleNo()
    {
    }

    public void HandleMore()
    {
    }

    public bool NeedsAsking()
    {
      return true;
    }
  }
}
