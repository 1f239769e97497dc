/*
 * Holds one car's name, number, type and image URI, loaded from the database by id or filled in by
 * hand and inserted through Create. It is serializable; the database handle is excluded, and
 * PostLoad restores it after deserialization.
 */
using System;
using System.Data;

namespace RaceCoordinator
{
  [Serializable]
  public class CarModel : IWIZModel
  {
    public CarModel(Database db)
    {
      db_ = db;
    }

    public CarModel(Database db, long carId)
    {
      db_ = db;
      try
      {
        DataSet carSet    = null;
        carId_            = 0;
        // An id of zero or less loads nothing, leaving the car id at 0 and the text fields null.
        if (carId > 0)
        {
          db.GetCar(carId, out carSet);
          carId_        = carId;
          DataRow row   = carSet.Tables[0].Rows[0];
          name_         = Database.RowKeyToString(row, "Name");
          number_       = Database.RowKeyToString(row, "Number");
          type_         = Database.RowKeyToString(row, "Type");
          imageURI_     = Database.RowKeyToString(row, "ImageURI");
        }
      }
      catch
      {
        // Any failure while loading, such as an id with no matching row, resets the id to 0 and
        // keeps whatever fields had already been read.
        carId_ = 0;
      }

    }


    public long CarId
    {
      get
      {
        return carId_;
      }
    }

    public string Name
    {
      get
      {
        return name_;
      }

      set
      {
        name_ = value;
      }
    }

    public string Number
    {
      get
      {
        return number_;
      }

      set
      {
        number_ = value;
      }
    }

    public string Type
    {
      get
      {
        return type_;
      }

      set
      {
        type_ = value;
      }
    }

    public string ImageURI
    {
      get
      {
        return imageURI_;
      }

      set
      {
        imageURI_ = value;
      }
    }

    public bool Create()
    {
      // Inserts a new car from the current property values; carId_ is not updated, so CarId stays
      // as it was.
      return db_.AddCar(Name, Number, Type, ImageURI);
    }

    public void PostLoad(Database db)
    {
      // Required after deserialization, since db_ is not serialized and is null until set here.
      db_ = db;
    }

    [NonSerialized]
    private Database db_;
    private long      carId_;
    private String    name_;
    private String    number_;
    private String    type_;
    private String    imageURI_;
  }
}
