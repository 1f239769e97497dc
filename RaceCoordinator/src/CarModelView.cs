using System;
using System.Data;

namespace RaceCoordinator
{
  //
  //  This class provides provides the management of the original
  //  car set available to race, as well as the current cars
  //  that are being used to race.
  //
  public class CarModelView
  {
    public CarModelView(Database db, int rotationType, string raceFilter)
    {
      db_                   = db;
      switch (rotationType)
      {
        case   0:
        case  10:
          practice_ = true;
          break;

        default:
          practice_ = false;
          break;
      }
      raceFilter_           = raceFilter;
      if (db_.GetCars(out availableCarSet_))
      {
        //
        //  Add a column that indicates whether we can select the vehicle
        //  as well as another that indicates the background color
        //
        availableCarSet_.Tables[0].Columns.Add("Enabled", typeof(bool));
        availableCarSet_.Tables[0].Columns.Add("BackgroundColor", typeof(String));

        foreach (DataRow row in availableCarSet_.Tables[0].Rows)
        {
          if (MatchRaceFilter(practice_, raceFilter_, Database.RowKeyToString(row, "Type")) == true)
          {
            row["Enabled"] = true;
            row["BackgroundColor"] = "Transparent";
          }
          else
          {
            row["Enabled"] = false;
            row["BackgroundColor"] = "DarkGray";
          }
        }

        usedCarsSet_           = availableCarSet_.Clone();
      }
    }

    public DataRow UseCar(long carId)
    {
      //
      //  Find the car in our "available to use" list.
      //  We need to allow the vehicle to be selected, as well as be a part of the current
      //  filter
      //
      for (int i = 0; i < availableCarSet_.Tables[0].Rows.Count; i++)
      {
        if (Database.RowKeyToLong(availableCarSet_.Tables[0].Rows[i], "CarId") == carId  &&
            (bool)availableCarSet_.Tables[0].Rows[i]["Enabled"] == true)
        {
          usedCarsSet_.Tables[0].ImportRow(availableCarSet_.Tables[0].Rows[i]);
          availableCarSet_.Tables[0].Rows.RemoveAt(i);
          return usedCarsSet_.Tables[0].Rows[usedCarsSet_.Tables[0].Rows.Count - 1];
        }
      }

      return null;
    }

    public DataRow UseCarByIndex(int index)
    {
      usedCarsSet_.Tables[0].ImportRow(availableCarSet_.Tables[0].Rows[index]);
      availableCarSet_.Tables[0].Rows.RemoveAt(index);
      return usedCarsSet_.Tables[0].Rows[usedCarsSet_.Tables[0].Rows.Count - 1];
    }

    public void UnuseCarByRow(DataRow row)
    {
      availableCarSet_.Tables[0].ImportRow(row);
      usedCarsSet_.Tables[0].Rows.Remove(row);
    }

    private bool MatchRaceFilter(bool practice, string raceFilter, string carType)
    {
      if (practice || String.Compare(raceFilter, "Unlimited") == 0 ||
          String.Compare(raceFilter, carType) == 0)
      {
        return true;
      }

      return false;
    }

    public bool IsEnabled(int index)
    {
      return (bool)availableCarSet_.Tables[0].Rows[index]["Enabled"];
    }

    public DataSet AvailableCars
    {
      get
      {
        return availableCarSet_;
      }
    }

    private Database      db_;
    private DataSet       availableCarSet_;
    private DataSet       usedCarsSet_;
    private bool          practice_;
    private String        raceFilter_;
  }
}
