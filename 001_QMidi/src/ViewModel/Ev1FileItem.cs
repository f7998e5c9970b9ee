/*
 * Wraps an EnvFile for WPF binding and exposes its path, node list and node span as properties
 * that notify the view. Setting EnvFile moves the change subscription from the old file to the new
 * one. The handler then relays the file's own notices as notices for FilePath, EnvNodes and
 * Duration. A size-change command re-raises EnvNodes so that bindings re-read the nodes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Q_Midi.ViewModel
{
	public class Ev1FileItem : ObservableObject
	{
		EnvFile _envFile;

		RelayCommand<SizeChangedEventArgs> _sizechanged = null;
		public RelayCommand<SizeChangedEventArgs> SizeChangedCommand
		{
			get
			{
				return this._sizechanged ?? (this._sizechanged = new RelayCommand<SizeChangedEventArgs>(this.ExecuteSizeChanged));
			}
		}

		public Ev1FileItem()
		{

		}

		public EnvFile EnvFile
		{
			get { return _envFile; }
			set
			{
				// Unhooking the old file first stops it from raising notices on this item after it
				// has been replaced.
				if (_envFile != null)
				{
					_envFile.PropertyChanged -= new PropertyChangedEventHandler(EnvFile_PropertyChanged);
				}
				_envFile = value;
				if (_envFile != null)
				{
					_envFile.PropertyChanged += new PropertyChangedEventHandler(EnvFile_PropertyChanged);
				}
				RaisePropertyChanged(() => EnvFile);
			}
		}
		public string FilePath
		{
			get
			{
				if (_envFile != null)
					return _envFile.FilePath;
				else
					return string.Empty;
			}
			set
			{
				// With no file set, the assigned value is dropped and no notice is raised.
				if (_envFile != null)
				{
					if (_envFile.FilePath != value)
					{
						_envFile.FilePath = value;
						RaisePropertyChanged(() => FilePath);
					}
				}
			}
		}
		public List<INode> EnvNodes
		{
			get
			{
				if (_envFile != null)
					return _envFile.EnvNodes;
				else
					return null;
			}
			set
			{
				if (_envFile != null)
				{
					if (_envFile.EnvNodes != value)
					{
						_envFile.EnvNodes = value;
						RaisePropertyChanged(() => EnvNodes);
					}
				}
			}
		}

		public double Duration
		{
			get
			{
				if (_envFile != null)
				{
					// The span runs from the first node's Abscissa to the last node's, so a first
					// node at 2 and a last at 10 give 8. Fewer than two nodes give 0.
					if (_envFile.EnvNodes.Count >= 2)
					{
						INode item = _envFile.EnvNodes[0];// at first
						return _envFile.EnvNodes[_envFile.EnvNodes.Count - 1].Abscissa - item.Abscissa;
					}
				}

				return 0;
			}
		}

		void ExecuteSizeChanged(SizeChangedEventArgs e)
		{
			if (_envFile != null)
			{
				if (_envFile.EnvNodes.Count >= 2)
				{
					// The list itself is unchanged, but the notice makes bindings re-read it after
					// a resize. Nothing is raised when there are fewer than two nodes.
					RaisePropertyChanged(() => EnvNodes);
				}
			}
		}

		private void EnvFile_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "FilePath":
				// This class has no FileName property, so a FileName change is reported as a
				// FilePath change.
				case "FileName":
					RaisePropertyChanged(() => FilePath);
					break;
				case "Duration":
				case "EnvNodes":
					RaisePropertyChanged(() => EnvNodes);
					RaisePropertyChanged(() => Duration);
					break;
				default:
					break;
			}
		}
	}
}
