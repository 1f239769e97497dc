/*
 * Keeps two driver tables, an available pool and an ordered current lineup, and moves rows between
 * them by driver id or by index. A car list runs parallel to the current table: entry i is the car
 * row for current row i, or null, so every step that adds, removes or reorders current rows makes
 * the matching change to that list. Any change to the order renumbers the current rows so Id runs
 * 1, 2, 3… and sId holds the same number padded to two digits. The lineup is reordered by swapping
 * two entries or by shuffling all of them.
 */
using System.Collections.Generic;
using System.Data;

namespace RaceCoordinator
{
    public class DriverModelView
    {
        private Database db_;
        private DataSet availableDriverSet_;
        private DataSet curDriverSet_;
        private List<DataRow> curDriverCars_;

        /// <summary>
        /// Fills the pool with Name, NickName and DriverImageURI taken from each participant. Clone
        /// copies only the schema, so the current lineup starts empty, and so does the car list.
        /// </summary>
        public DriverModelView( Database db, List<RaceParticpant> drivers )
        {
            db_ = db;
            curDriverCars_ = new List<DataRow>();
            availableDriverSet_ = new DataSet();
            DataTable dt = new DataTable( "Drivers" );
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("NickName", typeof(string));
            dt.Columns.Add("DriverImageURI", typeof(string));
            availableDriverSet_.Tables.Add( dt );

            foreach (RaceParticpant driver in drivers)
            {
                availableDriverSet_.Tables[0].Rows.Add(
                    new object[] { driver.Driver.Name, driver.Driver.Nickname, driver.Driver.ImageURI } );
            }

            curDriverSet_ = availableDriverSet_.Clone();
        }

        public DriverModelView( Database db )
        {
            db_ = db;
            curDriverCars_ = new List<DataRow>();
            // GetDrivers fills the pool, and the lineup-only columns CarImageURI, Id and sId are
            // then added. When the call returns false, curDriverSet_ stays null.
            if (db_.GetDrivers( false, out availableDriverSet_ ))
            {
                availableDriverSet_.Tables[0].Columns.Add( "CarImageURI" );
                availableDriverSet_.Tables[0].Columns.Add( "Id", typeof( int ) );
                availableDriverSet_.Tables[0].Columns.Add( "sId" );
                curDriverSet_ = availableDriverSet_.Clone();
            }
        }

        /// <summary>
        /// Only the first pool row with a matching DriverId is moved, and if none matches nothing
        /// changes. ImportRow appends a copy at the end, so the new entry's number is the new row
        /// count. For example, the third entry gets Id 3 and sId "03".
        /// </summary>
        public void UseDriver( long driverId, DataRow carRow )
        {
            for ( int driverIndex = 0;
                  driverIndex < availableDriverSet_.Tables[0].Rows.Count;
                  driverIndex++ )
            {
                if (Database.RowKeyToLong( availableDriverSet_.Tables[0].Rows[driverIndex], "DriverId") 
                    == driverId)
                {
                    curDriverSet_.Tables[0].ImportRow( 
                        availableDriverSet_.Tables[0].Rows[driverIndex] );

                    int idNum = curDriverSet_.Tables[0].Rows.Count;
                    curDriverSet_.Tables[0].Rows[curDriverSet_.Tables[0].Rows.Count - 1]["Id"] = idNum;
                    string padded = idNum.ToString().PadLeft( 2, '0' );
                    curDriverSet_.Tables[0].Rows[curDriverSet_.Tables[0].Rows.Count - 1]["sId"] = padded;
                    availableDriverSet_.Tables[0].Rows.RemoveAt( driverIndex );

                    // With no car, the entry still takes its slot in the car list as null, which
                    // keeps the list aligned with the rows.
                    if (carRow != null)
                    {
                        curDriverSet_.Tables[0].Rows[curDriverSet_.Tables[0].Rows.Count - 1]["CarImageURI"] =
                        Database.RowKeyToString( carRow, "ImageURI" );
                    }

                    curDriverCars_.Add( carRow );

                    return;
                }
            }
        }

        /// <summary>
        /// An addIndex of -1 appends to the end and numbers only the new row. Any other value
        /// inserts at that position, which ImportRow cannot do, so the row is built by hand from
        /// five columns and then every row is renumbered.
        /// </summary>
        private void GenericUseDriverByIndex( int index, int addIndex )
        {
            if (addIndex == -1) // Add at end of list
            {
                curDriverCars_.Add( null );

                curDriverSet_.Tables[0].ImportRow(
                    availableDriverSet_.Tables[0].Rows[index] );

                int idNum = curDriverSet_.Tables[0].Rows.Count;
                curDriverSet_.Tables[0].Rows[curDriverSet_.Tables[0].Rows.Count - 1]["Id"] = idNum;
                string padded = idNum.ToString().PadLeft( 2, '0' );
                curDriverSet_.Tables[0].Rows[curDriverSet_.Tables[0].Rows.Count - 1]["sId"] = padded;
                availableDriverSet_.Tables[0].Rows.RemoveAt( index );
            }
            else // Add to a particular location in the middle
            {
                // The null car goes in at the same position as the row, so later car entries shift
                // along with their drivers.
                curDriverCars_.Insert( addIndex, null );
                                
                DataRow newRow = curDriverSet_.Tables[0].NewRow();

                newRow["DriverId"] = availableDriverSet_.Tables[0].Rows[index]["DriverId"];
                newRow["Name"] = availableDriverSet_.Tables[0].Rows[index]["Name"];
                newRow["NickName"] = availableDriverSet_.Tables[0].Rows[index]["NickName"];
                newRow["ImageURI"] = availableDriverSet_.Tables[0].Rows[index]["ImageURI"];
                newRow["CarImageURI"] = availableDriverSet_.Tables[0].Rows[index]["CarImageURI"];

                curDriverSet_.Tables[0].Rows.InsertAt( newRow, addIndex );

                for ( int driverIndex = 0; 
                      driverIndex < curDriverSet_.Tables[0].Rows.Count; 
                      driverIndex++ )
                {
                    int idNum = driverIndex + 1;
                    curDriverSet_.Tables[0].Rows[driverIndex]["Id"] = idNum;
                    string padded = idNum.ToString().PadLeft( 2, '0' );
                    curDriverSet_.Tables[0].Rows[driverIndex]["sId"] = padded;
                }

                availableDriverSet_.Tables[0].Rows.RemoveAt( index );
            }
        }

        /// <summary>
        /// Each original row is replaced by a copy of the other one. Trace with src1=0, src2=2 and
        /// rows [A,B,C]: inserting A' at 2 gives [A,B,A',C], removing C gives [A,B,A'], inserting
        /// C' at 0 gives [C',A,B,A'], and removing A gives [C',B,A'].
        /// </summary>
        public void Swap( int src1, int src2 )
        {
            if (src1 == src2)
            {
                return; // Don't bother
            }

            // The cars are captured here, before any row moves.
            DataRow src1DriverRow = CurrentDrivers.Tables[0].Rows[src1];
            DataRow src1CarRow = CurrentCars[src1];
            DataRow src2DriverRow = CurrentDrivers.Tables[0].Rows[src2];
            DataRow src2CarRow = CurrentCars[src2];

            // Save old values
            DataRow src1DriverRow2 = CurrentDrivers.Tables[0].NewRow();
            src1DriverRow2.ItemArray = src1DriverRow.ItemArray;

            DataRow src2DriverRow2 = CurrentDrivers.Tables[0].NewRow();
            src2DriverRow2.ItemArray = src2DriverRow.ItemArray;

            // Change driver ids to distinguish new rows from old
            src1DriverRow["DriverId"] = -(int)Database.RowKeyToLong( src1DriverRow, "DriverId" );
            src2DriverRow["DriverId"] = -(int)Database.RowKeyToLong( src2DriverRow, "DriverId" );

            // Insert at their new places
            CurrentDrivers.Tables[0].Rows.InsertAt( src1DriverRow2, src2 );
            CurrentDrivers.Tables[0].Rows.Remove( src2DriverRow ); //removes first matching entry

            CurrentDrivers.Tables[0].Rows.InsertAt( src2DriverRow2, src1 ); //insert lower
            CurrentDrivers.Tables[0].Rows.Remove( src1DriverRow ); //removes first matching entry (highest so no change)

            // do it again on CurrentCars

            DataRow src1CarRowTmp = CurrentCars[src1];

            CurrentCars[src1] = CurrentCars[src2];
            CurrentCars[src2] = src1CarRowTmp;

            // Finally update ids to reflect new order
            for ( int driverIndex = 0; driverIndex < curDriverSet_.Tables[0].Rows.Count; driverIndex++ )
            {
                CurrentDrivers.Tables[0].Rows[driverIndex]["Id"] = driverIndex + 1;
                CurrentDrivers.Tables[0].Rows[driverIndex]["sId"] =
                    (driverIndex + 1).ToString().PadLeft(2, '0');
            }
        }

        /// <summary>
        /// Only index is range-checked, so addIndex must be -1 or a valid insert position in the
        /// lineup.
        /// </summary>
        public bool UseDriverByIndex( int index, int addIndex )
        {
            if (index >= 0 && index < availableDriverSet_.Tables[0].Rows.Count)
            {
                GenericUseDriverByIndex( index, addIndex );

                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Nothing is checked here, so index must be a valid lineup position. UnuseDriverByIndex is
        /// the checked entry point.
        /// </summary>
        public void GenericUnuseDriverByIndex( int index )
        {
            curDriverCars_.RemoveAt( index );

            // The copied row goes back to the end of the pool and keeps its old Id and sId values.
            availableDriverSet_.Tables[0].ImportRow(
                curDriverSet_.Tables[0].Rows[index] );

            curDriverSet_.Tables[0].Rows.RemoveAt( index );

            // Entries after the removed one move up by one, so entries [1,2,3] become [1,2] after
            // the middle one is removed.
            for ( int driverIndex = 0;
                  driverIndex < curDriverSet_.Tables[0].Rows.Count;
                  driverIndex++ )
            {
                int idNum = driverIndex + 1;
                curDriverSet_.Tables[0].Rows[driverIndex]["Id"] = idNum;
                string padded = idNum.ToString().PadLeft( 2, '0' );
                curDriverSet_.Tables[0].Rows[driverIndex]["sId"] = padded;
            }
        }

        public bool UnuseDriverByIndex( int index )
        {
            if (index >= 0 && index < curDriverSet_.Tables[0].Rows.Count)
            {
                GenericUnuseDriverByIndex(index);

                return true;
            }

            return false;
        }

        /// <summary>
        /// The pool is searched before the lineup, and only the first match is dropped. A removal
        /// from the lineup deletes the matching car entry too but leaves the Id and sId of the
        /// remaining rows unchanged.
        /// </summary>
        public void Remove( long id )
        {
            // Try available drivers first
            for ( int index = 0; index < availableDriverSet_.Tables[0].Rows.Count; index++ )
            {
                long driverId = 
                    Database.RowKeyToLong( availableDriverSet_.Tables[0].Rows[index], "DriverId" );

                if (id == driverId)
                {
                    availableDriverSet_.Tables[0].Rows.RemoveAt(index);

                    return;
                }
            }

            // Now try the current drivers
            for ( int index = 0; index < curDriverSet_.Tables[0].Rows.Count; index++ )
            {
                long driverId = 
                    Database.RowKeyToLong( curDriverSet_.Tables[0].Rows[index], "DriverId" );

                if (id == driverId)
                {
                    curDriverCars_.RemoveAt( index );
                    curDriverSet_.Tables[0].Rows.RemoveAt( index );
                    
                    return;
                }
            }
        }

        // Returns: the previous car row for the driver at index
        public DataRow UpdateCarByIndex( int index, DataRow carRow )
        {
            // Nothing is range-checked, so index must be a valid lineup position.
            DataRow prevRow = curDriverCars_[index];

            curDriverCars_[index] = carRow;

            if (carRow != null)
            {
                curDriverSet_.Tables[0].Rows[index]["CarImageURI"] =
                Database.RowKeyToString( carRow, "ImageURI" );
            }
            else
            {
                // Passing null clears both the car slot and the shown car image.
                curDriverSet_.Tables[0].Rows[index]["CarImageURI"] = null;
            }

            return prevRow;
        }

        /// <summary>
        /// Returns null both when index is out of range and when the entry has no car, so callers
        /// cannot tell the two apart.
        /// </summary>
        public DataRow CarRow( int index )
        {
            if (index >= 0 && index < curDriverCars_.Count)
            {
                return curDriverCars_[index];
            }

            return null;
        }
        
        public DataSet AvailableDrivers
        {
            get { return availableDriverSet_; }
        }

        public DataSet CurrentDrivers
        {
            get { return curDriverSet_; }
        }

        /// <summary>
        /// Returns the live list, not a copy. Swap changes cars through this property.
        /// </summary>
        public List<DataRow> CurrentCars
        {
            get { return curDriverCars_; }
        }

        public bool IsValidCar(int index)
        {
            if (index >= 0 && index < curDriverCars_.Count)
            {
                DataRow row = curDriverCars_[index];

                if (row != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A negative DriverId marks a row as not valid. Swap negates the ids of the rows it is
        /// about to remove.
        /// </summary>
        public bool IsValidDriver(int index)
        {
            if (index >= 0 && index < curDriverSet_.Tables[0].Rows.Count)
            {
                int driverId = (int)Database.RowKeyToLong(curDriverSet_.Tables[0].Rows[index], "DriverId");

                if ( driverId >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks a random remaining row, moves it to the end of an empty copy and moves its car the
        /// same way, until the lineup is empty, so rows and cars stay paired. The number from
        /// Randomizer.RandomNumber is used directly as a row index and must fall within 0 to
        /// numRows-1.
        /// </summary>
        public void RandomizeCurrent()
        {
            DataSet copy = curDriverSet_.Clone();
            List<DataRow> cars = new List<DataRow>();

            while (curDriverSet_.Tables[0].Rows.Count > 0)
            {
                int numRows = curDriverSet_.Tables[0].Rows.Count;
                int index = Randomizer.RandomNumber(0, numRows);

                copy.Tables[0].ImportRow(curDriverSet_.Tables[0].Rows[index]);
                // Negate the id of the imported row
                copy.Tables[0].Rows[copy.Tables[0].Rows.Count - 1]["Id"] = 
                    -(int)copy.Tables[0].Rows[copy.Tables[0].Rows.Count - 1]["Id"];

                curDriverSet_.Tables[0].Rows.RemoveAt(index);

                cars.Add(curDriverCars_[index]);
                curDriverCars_.RemoveAt(index);
            }

            // Then update the ids in the copy
            int count = 1;
            foreach (DataRow row in copy.Tables[0].Rows)
            {
                row["Id"] = count;
                row["sId"] = count.ToString().PadLeft(2, '0');

                ++count;
            }

            // The old table and list are replaced, not cleared. Any DataSet or list taken earlier
            // from CurrentDrivers or CurrentCars no longer reflects the lineup.
            curDriverSet_ = copy;
            curDriverCars_ = cars;
        }

    }
}
