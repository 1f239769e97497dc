/*
 * Holds a driver DataSet reference and hands the same instance back through GetModel, without
 * copying or changing it.
 */
using System.Data;
using System.Windows.Controls;
using System.Windows;

namespace RaceCoordinator
{
    public class DriverView
    {
        private DataSet drivers_;

        public DriverView( DataSet drivers )
        {
            drivers_ = drivers;
        }

        public DataSet GetModel()
        {
            return drivers_;
        }
    }
}
