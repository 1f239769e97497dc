/*
 * Opens windows from layout XAML files, sizing names to the driver count, binding each to the race
 * and registering it for placement tracking. It keeps managed windows opened by Execute and child
 * windows handed in through AddChildWindow. CloseAll closes both and saves the managed windows'
 * file names under this command's name, and OpenAll replays those names through Execute to restore
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace RaceCoordinator.Commands {
	public class OpenWindow : ICommand {
		private string startDir_;
		private string name_;
		private WindowPlacementManager placementManager_;
		private OpenWindowManager openWindowManager_;
		private IRace race_;
		private List<GenericWindow> managedWindows_;
		private List<Window> childWindows_;
		//=======================================================================
		public OpenWindow(string startDir, string name,
				WindowPlacementManager placementManager,
				OpenWindowManager openWindowManager, IRace race) {
			startDir_ = startDir;
			name_ = name;
			placementManager_ = placementManager;
			openWindowManager_ = openWindowManager;
			race_ = race;

			managedWindows_ = new List<GenericWindow>();
			childWindows_ = new List<Window>();
		}
		//=======================================================================
		#region ICommand Members
		public bool CanExecute(object parameter) {
			return true;
		}

		public event EventHandler CanExecuteChanged;

		public void Execute(object parameter) {
			// Only the first space-separated token is used as the file name; a null parameter
			// throws here.
			string xamlFile = (parameter as string).Split(' ')[0];
            string originalXamlFile = xamlFile;
			Logger.GetInstance().LogMsg(5, "OpenWindowCmd", "Opening [" + xamlFile + "] (before substitution)");
			if(xamlFile.Contains("[b]")) {
                HashSet<int> possibleLaneCounts = new HashSet<int>();
                possibleLaneCounts.Add(2);
                possibleLaneCounts.Add(4);
                possibleLaneCounts.Add(8);
                possibleLaneCounts.Add(16);
                possibleLaneCounts.Add(32);
                possibleLaneCounts.Add(64);
                possibleLaneCounts.Add(128);
                possibleLaneCounts.Add(256);
                possibleLaneCounts.Add(512);
                possibleLaneCounts.Add(1024);
                possibleLaneCounts.Add(2048);
                possibleLaneCounts.Add(4096);

                int laneCount = race_.Drivers.Count;
                // Replaces "[b]" with the first value at least the driver count, in the order the
                // set yields them: 6 drivers gives 8, 0 gives 2; above 4096 nothing matches and
                // the name keeps "[b]".
                foreach (int val in possibleLaneCounts) {
                    if (val >= laneCount) {
                        xamlFile = xamlFile.Replace("[b]", val.ToString());
                        Logger.GetInstance().LogMsg(5, "OpenWindowCmd", "Opening [" 
                            + xamlFile + "] (after substitution ["+val.ToString()+"])");
                        break;
                    }
                }
			}

			GenericWindow window = new GenericWindow();
			// Tries the name as given first, then under the install directory; if both fail it
			// warns and returns without registering or showing anything.
			if(!window.Load(startDir_, xamlFile, originalXamlFile)) {
				string absPath = App.GetInstallDirectory() + "\\" + xamlFile;
				if(!window.Load(startDir_, absPath, originalXamlFile)) {
					System.Windows.Forms.MessageBox.Show("Cannot load xaml file [" + xamlFile + "] or [" + absPath + "]",
						"Window load Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
					return;
				}
			}

			// The race becomes the binding source, and placement is registered under the name
			// before substitution, so the same key is used whatever the lane count.
			window.Win.DataContext = race_;
            window.Win.Closed += new EventHandler(HandleWindowClosed);
            placementManager_.AddWindow(window.Win, originalXamlFile, true);
            managedWindows_.Add(window);
            window.Show();
		}

		#endregion ICommand Members

		private void HandleWindowClosed(object sender, EventArgs cArgs) {
		    Window senderWindow = sender as Window;
            // Removes the first managed entry whose window is the one closing; windows CloseAll
            // already took out find no match.
            for(int i=0; i<managedWindows_.Count;++i) {
				if(managedWindows_[i].Win == senderWindow) {
					managedWindows_.RemoveAt(i);
					break;
				}
			}
		}

		public void OpenAll() {
			List<string> openWindows = openWindowManager_.GetOpenWindows(name_);
			// A null result means nothing was saved under this name, and nothing opens.
			if(openWindows != null) {
				foreach(string xamlFile in openWindows) {
					this.Execute(xamlFile);
				}
			}
		}

		public void CloseAll() {
			List<string> openWindows = new List<string>();
			// Each window leaves the list before Close, so its Closed handler finds no match and
			// the loop moves on to the next entry.
			while(managedWindows_.Count > 0) {
				openWindows.Add(managedWindows_[0].XamlFile);
				Window win = managedWindows_[0].Win;
				managedWindows_.RemoveAt(0);
				win.Close();
			}

			// Names are stored only when at least one window was open, so a close with nothing
			// open stores nothing.
			if(openWindows.Count > 0) {
				openWindowManager_.AddOpenWindows(name_, openWindows);
			}
			while(childWindows_.Count > 0) {
				childWindows_[0].Close();
				// remove not necessary, Windows calls this.HandleChildWindowClosed();
			}
		}
		//=======================================================================
		private void HandleChildWindowClosed(object sender, EventArgs cArgs) {
			childWindows_.Remove(sender as Window);
		}
		//=======================================================================
		public void AddChildWindow(Window window) {
			// Subscribing here lets the window drop itself from the list however it is closed, not
			// only through CloseAll.
			window.Closed += new EventHandler(this.HandleChildWindowClosed);
			childWindows_.Add(window);
		}
	}
}
