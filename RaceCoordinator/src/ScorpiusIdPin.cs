/*
 * Holds a lane ID string and a throttle value for data binding. It raises PropertyChanged with the
 * property's name on every set, even when the value does not change.
 */
using System;
using System.ComponentModel;

namespace RaceCoordinator
{
	public class ScorpiusIdPin : INotifyPropertyChanged
	{
		public ScorpiusIdPin()
		{
		}
		public string Id
		{
			get { return id_; }
			set
			{
				id_ = value;
				NotifyPropertyChanged( "Id" );
			}
		}
		public int Throttle
		{
			get { return throttle_; }
			set
			{
				throttle_ = value;
				NotifyPropertyChanged( "Throttle" );
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Does nothing when no handler is attached.
		/// </summary>
		private void NotifyPropertyChanged( string propertyName )
		{
			if( PropertyChanged != null )
				PropertyChanged( this, new PropertyChangedEventArgs( propertyName ) );
		}
		private string id_ = String.Empty;
		private int throttle_;
	}
}
