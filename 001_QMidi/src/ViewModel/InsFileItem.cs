/*
 * Holds one instrument-file row for data binding: its position, path, display name, sample rate,
 * base pitch and the WavFile it wraps. Each setter raises a change notification only when the new
 * value differs from the stored one.
 */
using GalaSoft.MvvmLight;
using Q_Midi.Utility;
using System;
using System.IO;

namespace Q_Midi.ViewModel
{
	public class InsFileItem : ObservableObject
	{
		private int _index;
		private string _filePath = string.Empty;
		private string _name = string.Empty;
		private double _sampleRate;
		private PitchEnum _pitch = PitchEnum.C1;
		private WavFile _wavFile;

		public InsFileItem()
		{
		}
		
		/// <summary>
		/// Name is derived from the file-name part of the path; the other fields keep their
		/// defaults.
		/// </summary>
		public InsFileItem(string filePath)
		{
			_filePath = filePath;
			_name = Path.GetFileName(_filePath);
		}

		public int Index
		{
			get { return _index; }
			set 
			{
				if (_index == value)
					return;

				_index = value;
				RaisePropertyChanged("Index");
			}
		}		

		public string FilePath
		{
			get { return _filePath; }
			set 
			{
				if (_filePath == value)
					return;

				_filePath = value;
				RaisePropertyChanged("FilePath");
			}
		}

		public string Name
		{
			get { return _name; }
			set 
			{
				if (_name == value)
					return;

				_name = value;
				RaisePropertyChanged("Name");
			}
		}
		
		public double SampleRate
		{
			get { return _sampleRate; }
			set 
			{
				if (_sampleRate == value)
					return;

				_sampleRate = value;
				RaisePropertyChanged("SampleRate");
			}
		}
		
		public PitchEnum Pitch
		{
			get { return _pitch; }
			set 
			{
				if (_pitch == value)
					return;

				_pitch = value;

				// The pitch is copied into the attached WavFile's BasePitch as an int, so a pitch
				// set before WavFile is assigned is not copied to it.
				if (_wavFile != null)
					_wavFile.BasePitch = (int)_pitch;

				RaisePropertyChanged("Pitch");
			}
		}
		
		public WavFile WavFile
		{
			get { return _wavFile; }
			set 
			{
				if (_wavFile == value)
					return;

				_wavFile = value;
				RaisePropertyChanged("WavFile");
			}
		}
	}
}
