/*
 * Reorders the current project's MIDI files, MIDI pack files, the MIDI files inside one pack and
 * the IDB files, and answers instrument, percussion and pitch-section lookups. Reorder methods
 * find the requested items by FilePath in `_currentProject`, record their current indices, change
 * the project's list in place and raise an index-changed event for listeners. Block moves put all
 * selected items back together at one target index. MoveUp/MoveDown shift each item by one slot
 * and raise one event per moved item. Lookups read `_currentProject.CurrentIdbFile` when one is
 * loaded and otherwise use the static name tables, and NY5 IDB import and validation close the
 * file.
 */
using Ionic.Zip;
using Nyquest.Audio;
using Nyquest.Bin;
using Nyquest.Core;
using Nyquest.Md2FileConverter.SoundFile;
using Nyquest.QFile;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Media.Media3D;

namespace Q_Midi.Model
{
  public partial class QMidiProjectService
  {
    /// <summary>
    /// Moves a selection of MIDI files as one block to newIndex and keeps their original relative
    /// order. newIndex counts positions in the list before removal. It is lowered for removed items
    /// that sat above it and then clamped to 0..Count, where Count means append. Example: with
    /// A,B,C,D,E, moving B and D to 4 removes indices 3 and 1, which leaves A,C,E. newIndex drops
    /// from 4 to 3 to 2, D is inserted at 2 and then B at 2, giving A,C,B,D,E. The project is
    /// marked dirty even when no item matches.
    /// </summary>
    public void MoveMidFilesToNewIndex(List<MidFile> midFiles, int newIndex)
    {
      if (this._currentProject == null)
        return;
      this._currentProject.IsDirty = true;
      // Maps each selected item's current index to the project's own instance. Matching is by
      // FilePath, so selected items not in the project are ignored. A selection naming the same
      // path twice makes Dictionary.Add throw ArgumentException.
      Dictionary<int, MidFile> dictionary = new Dictionary<int, MidFile>();
      foreach (MidFile midFile1 in midFiles)
      {
        foreach (MidFile midFile2 in this._currentProject.MidFiles)
        {
          if (midFile1.FilePath == midFile2.FilePath)
          {
            int key = this._currentProject.MidFiles.IndexOf(midFile2);
            dictionary.Add(key, midFile2);
            break;
          }
        }
      }
      List<int> intList = new List<int>();
      foreach (int key in dictionary.Keys)
        intList.Add(key);
      // Sorting and then reversing gives descending order, so each RemoveAt leaves the indices
      // still waiting for removal unchanged; ascending removal would shift later items and remove
      // the wrong entries.
      intList.Sort();
      intList.Reverse();
      foreach (int index in intList)
        this._currentProject.MidFiles.RemoveAt(index);
      // Each removed item that sat before the target pulls the target up by one. Indices are
      // walked from highest to lowest, and each comparison uses the already lowered value.
      foreach (int num in intList)
      {
        if (num < newIndex)
          --newIndex;
      }
      // Clamps against the shortened list; a target past the end becomes Count, so the block is
      // appended.
      if (newIndex < 0)
        newIndex = 0;
      else if (newIndex >= this._currentProject.MidFiles.Count)
        newIndex = this._currentProject.MidFiles.Count;
      // Inserting every item at the same index while walking original indices from highest to
      // lowest pushes earlier inserts down, so the block ends in its original top-to-bottom order.
      foreach (int key1 in intList)
      {
        foreach (KeyValuePair<int, MidFile> keyValuePair in dictionary)
        {
          if (key1 == keyValuePair.Key)
          {
            this._currentProject.MidFiles.Insert(newIndex, keyValuePair.Value);
            break;
          }
        }
      }
      // Back to ascending order, so the event lists the moved items in the order they now occupy
      // from NewIndex onward.
      intList.Reverse();
      List<MidFile> midFileList = new List<MidFile>();
      foreach (int key1 in intList)
      {
        foreach (KeyValuePair<int, MidFile> keyValuePair in dictionary)
        {
          if (key1 == keyValuePair.Key)
          {
            midFileList.Add(keyValuePair.Value);
            break;
          }
        }
      }
      // Copying the handler to a local before the null check means a handler removed in between
      // cannot cause a call through null.
      EventHandler<MidiFileEventArgs> midiFileIndexChanged = this.MidiFileIndexChanged;
      if (midiFileIndexChanged != null)
        midiFileIndexChanged((object) this, new MidiFileEventArgs()
        {
          MidiFiles = midFileList,
          NewIndex = newIndex
        });
      // The list passed as MidiFiles is emptied as soon as the handlers return, so a handler that
      // needs the items later must copy them.
      midFileList.Clear();
      intList.Clear();
      dictionary.Clear();
    }

    /// <summary>
    /// Runs the same block move as MoveMidFilesToNewIndex on the MidFiles list of the project's
    /// pack whose FilePath equals mpkFile.FilePath; mpkFile itself supplies only that path. If no
    /// pack matches, only the dirty flag changes and no event is raised. The event carries the
    /// project's own pack instance, the moved items in ascending original order and the final
    /// insertion index.
    /// </summary>
    public void MoveMidFilesInMpkFileToNewIndex(
      List<MidFile> midFiles,
      MidPackFile mpkFile,
      int newIndex)
    {
      if (this._currentProject == null)
        return;
      // The dirty flag is set before the pack search, so it is set even when mpkFile names no pack
      // in the project.
      this._currentProject.IsDirty = true;
      foreach (MidPackFile midPackFile in this._currentProject.MidPackFiles)
      {
        if (midPackFile.FilePath == mpkFile.FilePath)
        {
          Dictionary<int, MidFile> dictionary = new Dictionary<int, MidFile>();
          foreach (MidFile midFile1 in midFiles)
          {
            foreach (MidFile midFile2 in midPackFile.MidFiles)
            {
              if (midFile1.FilePath == midFile2.FilePath)
              {
                int key = midPackFile.MidFiles.IndexOf(midFile2);
                dictionary.Add(key, midFile2);
                break;
              }
            }
          }
          List<int> intList = new List<int>();
          foreach (int key in dictionary.Keys)
            intList.Add(key);
          intList.Sort();
          intList.Reverse();
          foreach (int index in intList)
            midPackFile.MidFiles.RemoveAt(index);
          foreach (int num in intList)
          {
            if (num < newIndex)
              --newIndex;
          }
          if (newIndex < 0)
            newIndex = 0;
          else if (newIndex >= midPackFile.MidFiles.Count)
            newIndex = midPackFile.MidFiles.Count;
          foreach (int key1 in intList)
          {
            foreach (KeyValuePair<int, MidFile> keyValuePair in dictionary)
            {
              if (key1 == keyValuePair.Key)
              {
                midPackFile.MidFiles.Insert(newIndex, keyValuePair.Value);
                break;
              }
            }
          }
          intList.Reverse();
          List<MidFile> midFileList = new List<MidFile>();
          foreach (int key1 in intList)
          {
            foreach (KeyValuePair<int, MidFile> keyValuePair in dictionary)
            {
              if (key1 == keyValuePair.Key)
              {
                midFileList.Add(keyValuePair.Value);
                break;
              }
            }
          }
          // Raises MidPackFileMidIndexChanged, the event for order changes inside one pack, which
          // is separate from MidPackFileIndexChanged for reordering the packs themselves.
          EventHandler<MidPackFileEventArgs> midIndexChanged = this.MidPackFileMidIndexChanged;
          if (midIndexChanged != null)
            midIndexChanged((object) this, new MidPackFileEventArgs()
            {
              MidPackFile = midPackFile,
              MidFiles = midFileList,
              NewIndex = newIndex
            });
          // MidFiles in the event args is this same list, so it is empty once the handlers have
          // returned.
          midFileList.Clear();
          intList.Clear();
          dictionary.Clear();
          // Stops at the first pack with the matching path; any later pack with the same path is
          // left as it is.
          break;
        }
      }
    }

    /// <summary>
    /// Block move of whole pack files in the project's MidPackFiles list, with the same index
    /// adjustment, clamping and ordering as the MIDI file version. The event fills MidPackFiles and
    /// NewIndex and leaves MidPackFile and OldIndex unset, unlike the per-item events of
    /// MoveUpMidPackFile and MoveDownMidPackFile.
    /// </summary>
    public void MoveMpkFilesToNewIndex(List<MidPackFile> mpkFiles, int newIndex)
    {
      if (this._currentProject == null)
        return;
      this._currentProject.IsDirty = true;
      Dictionary<int, MidPackFile> dictionary = new Dictionary<int, MidPackFile>();
      foreach (MidPackFile midPackFile in mpkFiles)
      {
        foreach (MidPackFile mpkFile in this._currentProject.MidPackFiles)
        {
          if (midPackFile.FilePath == mpkFile.FilePath)
          {
            int key = this._currentProject.MidPackFiles.IndexOf(mpkFile);
            dictionary.Add(key, mpkFile);
            break;
          }
        }
      }
      List<int> intList = new List<int>();
      foreach (int key in dictionary.Keys)
        intList.Add(key);
      intList.Sort();
      intList.Reverse();
      foreach (int index in intList)
        this._currentProject.MidPackFiles.RemoveAt(index);
      foreach (int num in intList)
      {
        if (num < newIndex)
          --newIndex;
      }
      if (newIndex < 0)
        newIndex = 0;
      else if (newIndex >= this._currentProject.MidPackFiles.Count)
        newIndex = this._currentProject.MidPackFiles.Count;
      foreach (int key1 in intList)
      {
        foreach (KeyValuePair<int, MidPackFile> keyValuePair in dictionary)
        {
          if (key1 == keyValuePair.Key)
          {
            this._currentProject.MidPackFiles.Insert(newIndex, keyValuePair.Value);
            break;
          }
        }
      }
      intList.Reverse();
      List<MidPackFile> midPackFileList = new List<MidPackFile>();
      foreach (int key1 in intList)
      {
        foreach (KeyValuePair<int, MidPackFile> keyValuePair in dictionary)
        {
          if (key1 == keyValuePair.Key)
          {
            midPackFileList.Add(keyValuePair.Value);
            break;
          }
        }
      }
      EventHandler<MidPackFileEventArgs> packFileIndexChanged = this.MidPackFileIndexChanged;
      if (packFileIndexChanged != null)
        packFileIndexChanged((object) this, new MidPackFileEventArgs()
        {
          MidPackFiles = midPackFileList,
          NewIndex = newIndex
        });
      // The list handed to handlers as MidPackFiles is emptied here after they return.
      midPackFileList.Clear();
      intList.Clear();
      dictionary.Clear();
    }

    /// <summary>
    /// Block move inside the project's IdbFiles list, using the same algorithm. Example: with X,Y,Z
    /// and Z moved to 0, Z is removed at 2. newIndex stays 0 because 2 is not below it, so Z is
    /// inserted at 0, giving Z,X,Y, and the event reports NewIndex 0.
    /// </summary>
    public void MoveIdbFilesToNewIndex(List<IdbFile> idbFiles, int newIndex)
    {
      if (this._currentProject == null)
        return;
      this._currentProject.IsDirty = true;
      Dictionary<int, IdbFile> dictionary = new Dictionary<int, IdbFile>();
      foreach (IdbFile idbFile1 in idbFiles)
      {
        foreach (IdbFile idbFile2 in this._currentProject.IdbFiles)
        {
          if (idbFile1.FilePath == idbFile2.FilePath)
          {
            int key = this._currentProject.IdbFiles.IndexOf(idbFile2);
            dictionary.Add(key, idbFile2);
            break;
          }
        }
      }
      List<int> intList = new List<int>();
      foreach (int key in dictionary.Keys)
        intList.Add(key);
      intList.Sort();
      intList.Reverse();
      foreach (int index in intList)
        this._currentProject.IdbFiles.RemoveAt(index);
      foreach (int num in intList)
      {
        if (num < newIndex)
          --newIndex;
      }
      if (newIndex < 0)
        newIndex = 0;
      else if (newIndex >= this._currentProject.IdbFiles.Count)
        newIndex = this._currentProject.IdbFiles.Count;
      foreach (int key1 in intList)
      {
        foreach (KeyValuePair<int, IdbFile> keyValuePair in dictionary)
        {
          if (key1 == keyValuePair.Key)
          {
            this._currentProject.IdbFiles.Insert(newIndex, keyValuePair.Value);
            break;
          }
        }
      }
      intList.Reverse();
      List<IdbFile> idbFileList = new List<IdbFile>();
      foreach (int key1 in intList)
      {
        foreach (KeyValuePair<int, IdbFile> keyValuePair in dictionary)
        {
          if (key1 == keyValuePair.Key)
          {
            idbFileList.Add(keyValuePair.Value);
            break;
          }
        }
      }
      EventHandler<IdbFileEventArgs> idbFileIndexChanged = this.IdbFileIndexChanged;
      if (idbFileIndexChanged != null)
        idbFileIndexChanged((object) this, new IdbFileEventArgs()
        {
          IdbFiles = idbFileList,
          NewIndex = newIndex
        });
      idbFileList.Clear();
      intList.Clear();
      dictionary.Clear();
    }

    /// <summary>
    /// Shifts each selected MIDI file up one position. Indices are handled in ascending order so a
    /// contiguous selection moves as a block: with 2 and 3 selected, item 2 goes to 1 and then item
    /// 3 goes to 2. The loop breaks at the first index already at 0, and that is the smallest
    /// index, so nothing moves when any selected item is first in the list. One event with
    /// OldIndex, NewIndex and MidFile is raised per moved item.
    /// </summary>
    public void MoveUpMidi(List<string> filePaths)
    {
      if (this._currentProject != null)
      {
        Dictionary<int, MidFile> dictionary = new Dictionary<int, MidFile>();
        foreach (string filePath1 in filePaths)
        {
          foreach (MidFile midFile in this._currentProject.MidFiles)
          {
            if (midFile.FilePath == filePath1)
            {
              int key = this._currentProject.MidFiles.IndexOf(midFile);
              dictionary.Add(key, midFile);
              break;
            }
          }
        }
        List<int> intList = new List<int>();
        foreach (int key in dictionary.Keys)
          intList.Add(key);
        intList.Sort();
        foreach (int num in intList)
        {
          if (num - 1 >= 0)
          {
            int index = num - 1;
            // Earlier moves in this loop only touched positions below num, so the item captured at
            // num is still there. Removing it and inserting it at num - 1 swaps it with its upper
            // neighbour.
            this._currentProject.MidFiles.RemoveAt(num);
            this._currentProject.MidFiles.Insert(index, dictionary[num]);
            EventHandler<MidiFileEventArgs> midiFileIndexChanged = this.MidiFileIndexChanged;
            if (midiFileIndexChanged != null)
              midiFileIndexChanged((object) this, new MidiFileEventArgs()
              {
                OldIndex = num,
                NewIndex = index,
                MidFile = dictionary[num]
              });
          }
          else
            break;
        }
        // Set after the loop and only when a project exists, even when no item moved.
        this._currentProject.IsDirty = true;
      }
    }

    /// <summary>
    /// Mirror of MoveUpMidi that moves each selected file one position down. Indices are handled
    /// from highest to lowest so the lower neighbour is never a selected item that has not been
    /// moved yet. In a five-item list, selecting 2 and 3 moves 3 to 4 and then 2 to 3. Selecting 3
    /// and 4 moves nothing, because the first index checked, 4, is already last and the loop
    /// breaks.
    /// </summary>
    public void MoveDownMidi(List<string> filePaths)
    {
      if (this._currentProject != null)
      {
        Dictionary<int, MidFile> dictionary = new Dictionary<int, MidFile>();
        foreach (string filePath1 in filePaths)
        {
          foreach (MidFile midFile in this._currentProject.MidFiles)
          {
            if (midFile.FilePath == filePath1)
            {
              int key = this._currentProject.MidFiles.IndexOf(midFile);
              dictionary.Add(key, midFile);
              break;
            }
          }
        }
        List<int> intList = new List<int>();
        foreach (int key in dictionary.Keys)
          intList.Add(key);
        intList.Sort();
        intList.Reverse();
        foreach (int num in intList)
        {
          // The last valid target is Count - 1, so an item already in the last slot stops the
          // whole loop.
          if (num + 1 < this._currentProject.MidFiles.Count)
          {
            int index = num + 1;
            this._currentProject.MidFiles.RemoveAt(num);
            // Later moves in this descending loop only touch positions above num, so
            // dictionary[num] is still the item at num.
            this._currentProject.MidFiles.Insert(index, dictionary[num]);
            EventHandler<MidiFileEventArgs> midiFileIndexChanged = this.MidiFileIndexChanged;
            if (midiFileIndexChanged != null)
              midiFileIndexChanged((object) this, new MidiFileEventArgs()
              {
                OldIndex = num,
                NewIndex = index,
                MidFile = dictionary[num]
              });
          }
          else
            break;
        }
        this._currentProject.IsDirty = true;
      }
    }

    /// <summary>
    /// One-step upward move for pack files, with the same ascending order and early break as
    /// MoveUpMidi. Here the dirty flag is set before the search, so an open project is always
    /// marked dirty. Each moved pack raises MidPackFileIndexChanged with OldIndex, NewIndex and
    /// MidPackFile.
    /// </summary>
    public void MoveUpMidPackFile(List<string> files)
    {
      if (this._currentProject == null)
        return;
      this._currentProject.IsDirty = true;
      Dictionary<int, MidPackFile> dictionary = new Dictionary<int, MidPackFile>();
      foreach (string file in files)
      {
        foreach (MidPackFile midPackFile in this._currentProject.MidPackFiles)
        {
          if (midPackFile.FilePath == file)
          {
            int key = this._currentProject.MidPackFiles.IndexOf(midPackFile);
            dictionary.Add(key, midPackFile);
            break;
          }
        }
      }
      List<int> intList = new List<int>();
      foreach (int key in dictionary.Keys)
        intList.Add(key);
      intList.Sort();
      foreach (int num in intList)
      {
        if (num - 1 >= 0)
        {
          int index = num - 1;
          this._currentProject.MidPackFiles.RemoveAt(num);
          this._currentProject.MidPackFiles.Insert(index, dictionary[num]);
          EventHandler<MidPackFileEventArgs> packFileIndexChanged = this.MidPackFileIndexChanged;
          if (packFileIndexChanged != null)
            packFileIndexChanged((object) this, new MidPackFileEventArgs()
            {
              OldIndex = num,
              NewIndex = index,
              MidPackFile = dictionary[num]
            });
        }
        else
          break;
      }
    }

    /// <summary>
    /// One-step downward move for pack files: indices are walked from highest to lowest, and the
    /// loop stops when the highest selected pack is already last.
    /// </summary>
    public void MoveDownMidPackFile(List<string> files)
    {
      if (this._currentProject == null)
        return;
      this._currentProject.IsDirty = true;
      Dictionary<int, MidPackFile> dictionary = new Dictionary<int, MidPackFile>();
      foreach (string file in files)
      {
        foreach (MidPackFile midPackFile in this._currentProject.MidPackFiles)
        {
          if (midPackFile.FilePath == file)
          {
            int key = this._currentProject.MidPackFiles.IndexOf(midPackFile);
            dictionary.Add(key, midPackFile);
            break;
          }
        }
      }
      List<int> intList = new List<int>();
      foreach (int key in dictionary.Keys)
        intList.Add(key);
      intList.Sort();
      intList.Reverse();
      foreach (int num in intList)
      {
        if (num + 1 < this._currentProject.MidPackFiles.Count)
        {
          int index = num + 1;
          this._currentProject.MidPackFiles.RemoveAt(num);
          this._currentProject.MidPackFiles.Insert(index, dictionary[num]);
          EventHandler<MidPackFileEventArgs> packFileIndexChanged = this.MidPackFileIndexChanged;
          if (packFileIndexChanged != null)
            packFileIndexChanged((object) this, new MidPackFileEventArgs()
            {
              OldIndex = num,
              NewIndex = index,
              MidPackFile = dictionary[num]
            });
        }
        else
          break;
      }
    }

    /// <summary>
    /// Moves the MIDI files named by path in files up one position inside the project's pack whose
    /// FilePath matches mpkFile. midPackFile stays null when no pack matches. The dictionary then
    /// stays empty, so the loop that uses midPackFile never runs. The early break means nothing
    /// moves when the pack's first MIDI file is selected.
    /// </summary>
    public void MoveUpMidPackFileMid(MidPackFile mpkFile, List<string> files)
    {
      int key1;
      if (this._currentProject == null)
        return;
      this._currentProject.IsDirty = true;
      Dictionary<int, MidFile> dictionary = new Dictionary<int, MidFile>();
      MidPackFile midPackFile = (MidPackFile) null;
      foreach (MidPackFile midPackFile1 in this._currentProject.MidPackFiles)
      {
        if (mpkFile.FilePath == midPackFile1.FilePath)
        {
          midPackFile = midPackFile1;
          foreach (string file in files)
          {
            foreach (MidFile midFile in midPackFile1.MidFiles)
            {
              if (file == midFile.FilePath)
              {
                key1 = midPackFile1.MidFiles.IndexOf(midFile);
                dictionary.Add(key1, midFile);
                break;
              }
            }
          }
          break;
        }
      }
      List<int> intList = new List<int>();
      foreach (int key2 in dictionary.Keys)
        intList.Add(key2);
      intList.Sort();
      foreach (int num in intList)
      {
        if (num - 1 >= 0)
        {
          int index = num - 1;
          // Removing and inserting on the project's instance of the pack, not on mpkFile, makes
          // the change land in the project.
          midPackFile.MidFiles.RemoveAt(num);
          midPackFile.MidFiles.Insert(index, dictionary[num]);
          EventHandler<MidPackFileEventArgs> midIndexChanged = this.MidPackFileMidIndexChanged;
          if (midIndexChanged != null)
            midIndexChanged((object) this, new MidPackFileEventArgs()
            {
              OldIndex = num,
              NewIndex = index,
              MidFile = dictionary[num],
              MidPackFile = midPackFile
            });
        }
        else
          break;
      }
      // Only local collections are cleared; event args already sent hold their own references to
      // the moved file and the pack.
      dictionary.Clear();
      intList.Clear();
    }

    /// <summary>
    /// Downward counterpart of MoveUpMidPackFileMid: it walks indices from highest to lowest and
    /// checks against the matched pack's MidFiles.Count. When no pack matches, the empty dictionary
    /// keeps the loop, and with it the access to midPackFile, from running.
    /// </summary>
    public void MoveDownMidPackFileMid(MidPackFile mpkFile, List<string> files)
    {
      int key1;
      if (this._currentProject == null)
        return;
      this._currentProject.IsDirty = true;
      Dictionary<int, MidFile> dictionary = new Dictionary<int, MidFile>();
      MidPackFile midPackFile = (MidPackFile) null;
      foreach (MidPackFile midPackFile1 in this._currentProject.MidPackFiles)
      {
        if (mpkFile.FilePath == midPackFile1.FilePath)
        {
          midPackFile = midPackFile1;
          foreach (string file in files)
          {
            foreach (MidFile midFile in midPackFile1.MidFiles)
            {
              if (file == midFile.FilePath)
              {
                key1 = midPackFile1.MidFiles.IndexOf(midFile);
                dictionary.Add(key1, midFile);
                break;
              }
            }
          }
          break;
        }
      }
      List<int> intList = new List<int>();
      foreach (int key2 in dictionary.Keys)
        intList.Add(key2);
      intList.Sort();
      intList.Reverse();
      foreach (int num in intList)
      {
        if (num + 1 < midPackFile.MidFiles.Count)
        {
          int index = num + 1;
          midPackFile.MidFiles.RemoveAt(num);
          midPackFile.MidFiles.Insert(index, dictionary[num]);
          EventHandler<MidPackFileEventArgs> midIndexChanged = this.MidPackFileMidIndexChanged;
          if (midIndexChanged != null)
            midIndexChanged((object) this, new MidPackFileEventArgs()
            {
              OldIndex = num,
              NewIndex = index,
              MidFile = dictionary[num],
              MidPackFile = midPackFile
            });
        }
        else
          break;
      }
      dictionary.Clear();
      intList.Clear();
    }

    /// <summary>
    /// One-step upward move in IdbFiles, matching by FilePath, in ascending order. Nothing moves
    /// when the first IDB file is among the selection. Each moved file raises IdbFileIndexChanged.
    /// </summary>
    public void MoveUpIdbFile(List<string> files)
    {
      if (this._currentProject == null)
        return;
      this._currentProject.IsDirty = true;
      Dictionary<int, IdbFile> dictionary = new Dictionary<int, IdbFile>();
      foreach (string file in files)
      {
        foreach (IdbFile idbFile in this._currentProject.IdbFiles)
        {
          if (idbFile.FilePath == file)
          {
            int key = this._currentProject.IdbFiles.IndexOf(idbFile);
            dictionary.Add(key, idbFile);
            break;
          }
        }
      }
      List<int> intList = new List<int>();
      foreach (int key in dictionary.Keys)
        intList.Add(key);
      intList.Sort();
      foreach (int num in intList)
      {
        if (num - 1 >= 0)
        {
          int index = num - 1;
          this._currentProject.IdbFiles.RemoveAt(num);
          this._currentProject.IdbFiles.Insert(index, dictionary[num]);
          EventHandler<IdbFileEventArgs> idbFileIndexChanged = this.IdbFileIndexChanged;
          if (idbFileIndexChanged != null)
            idbFileIndexChanged((object) this, new IdbFileEventArgs()
            {
              OldIndex = num,
              NewIndex = index,
              IdbFile = dictionary[num]
            });
        }
        else
          break;
      }
    }

    /// <summary>
    /// One-step downward move in IdbFiles, walking indices from highest to lowest. Nothing moves
    /// when the last IDB file is selected.
    /// </summary>
    public void MoveDownIdbFile(List<string> files)
    {
      if (this._currentProject == null)
        return;
      this._currentProject.IsDirty = true;
      Dictionary<int, IdbFile> dictionary = new Dictionary<int, IdbFile>();
      foreach (string file in files)
      {
        foreach (IdbFile idbFile in this._currentProject.IdbFiles)
        {
          if (idbFile.FilePath == file)
          {
            int key = this._currentProject.IdbFiles.IndexOf(idbFile);
            dictionary.Add(key, idbFile);
            break;
          }
        }
      }
      List<int> intList = new List<int>();
      foreach (int key in dictionary.Keys)
        intList.Add(key);
      intList.Sort();
      intList.Reverse();
      foreach (int num in intList)
      {
        if (num + 1 < this._currentProject.IdbFiles.Count)
        {
          int index = num + 1;
          this._currentProject.IdbFiles.RemoveAt(num);
          this._currentProject.IdbFiles.Insert(index, dictionary[num]);
          EventHandler<IdbFileEventArgs> idbFileIndexChanged = this.IdbFileIndexChanged;
          if (idbFileIndexChanged != null)
            idbFileIndexChanged((object) this, new IdbFileEventArgs()
            {
              OldIndex = num,
              NewIndex = index,
              IdbFile = dictionary[num]
            });
        }
        else
          break;
      }
    }

    /// <summary>
    /// Returns false when any of the twelve background workers checked here is busy: open, save or
    /// new project; MIDI, MIDI pack and MD2 work; IDB create, save and add; IDB-to-IDB3 and QMD
    /// conversion; and download. Otherwise it returns true.
    /// </summary>
    public bool CanEditProject()
    {
      bool flag = true;
      if (this._openProjectBackgroundWorker.IsBusy || this._saveProjectBackgroundWorker.IsBusy || this._newProjectBackgroundWorker.IsBusy || this._midFileBackgroundWorker.IsBusy || this._midPackFileBackgroundWorker.IsBusy || this._newIdbFileBackgroundWorker.IsBusy || this._saveIdbFileBackgroundWorker.IsBusy || this._addIdbFilesBackgroundWorker.IsBusy || this._md2FileBackgroundWorker.IsBusy || this._convertIdbToIdb3BackgroundWorker.IsBusy || this._convertQmdBackgroundWorker.IsBusy || this._downloadBackgroundWorker.IsBusy)
        flag = false;
      return flag;
    }

    /// <summary>
    /// Returns the project's own IdbFiles list, not a copy, so changes made through it alter the
    /// project. Returns null when no project is open.
    /// </summary>
    public List<IdbFile> GetIdbFiles()
    {
      List<IdbFile> idbFiles = (List<IdbFile>) null;
      if (this._currentProject != null)
        idbFiles = this._currentProject.IdbFiles;
      return idbFiles;
    }

    /// <summary>
    /// Only the upper bound is checked. An index at or past the end of the table yields an empty
    /// string, and a negative number throws IndexOutOfRangeException.
    /// </summary>
    public string GetInstrumentName(int number)
    {
      string instrumentName = string.Empty;
      if (number < QMidiProjectService.InstrumentPatchNames.Length)
        instrumentName = QMidiProjectService.InstrumentPatchNames[number];
      return instrumentName;
    }

    /// <summary>
    /// Builds entries of the form "NNN_Name" with the number padded to three digits: number 5 and
    /// name Piano give "005_Piano". With an IDB file loaded, only instruments with at least one
    /// pitch section are listed, numbered by Instrument.Number. Otherwise every built-in patch name
    /// is listed, numbered by its table index. Returns null when no project is open.
    /// </summary>
    public List<string> GetInstrumentNames()
    {
      List<string> instrumentNames = (List<string>) null;
      if (this._currentProject != null)
      {
        instrumentNames = new List<string>();
        if (this._currentProject.CurrentIdbFile != null)
        {
          foreach (Instrument instrument in this._currentProject.CurrentIdbFile.Instruments)
          {
            if (instrument.PitchSections.Count > 0)
            {
              string str = instrument.Number.ToString("D3") + "_" + instrument.Name;
              instrumentNames.Add(str);
            }
          }
        }
        else
        {
          for (int index = 0; index < QMidiProjectService.InstrumentPatchNames.Length; ++index)
          {
            string str = index.ToString("D3") + "_" + QMidiProjectService.InstrumentPatchNames[index];
            instrumentNames.Add(str);
          }
        }
      }
      return instrumentNames;
    }

    /// <summary>
    /// Same bounds rule as GetInstrumentName: empty string past the end of PercussionNames,
    /// exception for a negative number.
    /// </summary>
    public string GetPercussionName(int number)
    {
      string percussionName = string.Empty;
      if (number < QMidiProjectService.PercussionNames.Length)
        percussionName = QMidiProjectService.PercussionNames[number];
      return percussionName;
    }

    /// <summary>
    /// Percussion counterpart of GetInstrumentNames that filters on Timbres.Count instead of
    /// PitchSections.Count. Unlike it, this returns an empty list rather than null when no project
    /// is open.
    /// </summary>
    public List<string> GetPercussionNames()
    {
      List<string> percussionNames = new List<string>();
      if (this._currentProject != null)
      {
        percussionNames = new List<string>();
        if (this._currentProject.CurrentIdbFile != null)
        {
          foreach (Percussion percussion in this._currentProject.CurrentIdbFile.Percussions)
          {
            if (percussion.Timbres.Count > 0)
            {
              string str = percussion.Number.ToString("D3") + "_" + percussion.Name;
              percussionNames.Add(str);
            }
          }
        }
        else
        {
          for (int index = 0; index < QMidiProjectService.PercussionNames.Length; ++index)
          {
            string str = index.ToString("D3") + "_" + QMidiProjectService.PercussionNames[index];
            percussionNames.Add(str);
          }
        }
      }
      return percussionNames;
    }

    /// <summary>
    /// Returns the distinct base pitches of the other pitch sections of the instrument that owns
    /// pitchSection, in first-seen order. Example: an instrument with sections at 60, 60 and 72,
    /// asked about the first 60 section, yields 60 and 72, since the second section still uses 60.
    /// The result is empty for a null section, when no IDB file is loaded, or when no instrument
    /// holds the section.
    /// </summary>
    public List<int> GetInstrumentUsedBasePitch(
      PitchSection pitchSection)
    {
      List<int> intList = new List<int>();
      if (pitchSection == null)
        return intList;
      Instrument instrumentByPitchSection = this.GetInstrumentByPitchSection(pitchSection);
      if (instrumentByPitchSection != null)
      {
        foreach (PitchSection pitchSection1 in instrumentByPitchSection.PitchSections)
        {
          if (pitchSection1 != pitchSection && !intList.Contains(pitchSection1.BasePitch))
            intList.Add(pitchSection1.BasePitch);
        }
      }
      return intList;
    }

    /// <summary>
    /// Every distinct base pitch in the instrument, in first-seen order. Sections at 60, 72 and 60
    /// give 60 and 72. A null instrument gives an empty list.
    /// </summary>
    public List<int> GetInstrumentUsedBasePitch(Instrument instrument)
    {
      List<int> intList = new List<int>();
      if (instrument == null)
        return intList;
      foreach (PitchSection pitchSection in instrument.PitchSections)
      {
        if (!intList.Contains(pitchSection.BasePitch))
          intList.Add(pitchSection.BasePitch);
      }
      return intList;
    }

    /// <summary>
    /// Returns the first instrument in the current IDB file whose PitchSections contains the
    /// section, using the list's equality check. Returns null when no project or IDB file is
    /// loaded, or when nothing matches.
    /// </summary>
    public Instrument GetInstrumentByPitchSection(PitchSection pitchSection)
    {
      Instrument instrumentByPitchSection = (Instrument) null;
      if (this._currentProject != null && this._currentProject.CurrentIdbFile != null)
      {
        foreach (Instrument instrument in this._currentProject.CurrentIdbFile.Instruments)
        {
          if (instrument.PitchSections.Contains(pitchSection))
          {
            instrumentByPitchSection = instrument;
            break;
          }
        }
      }
      return instrumentByPitchSection;
    }

    /// <summary>
    /// First instrument whose Number equals number. Returns null without a project, without a
    /// loaded IDB file, or when nothing matches.
    /// </summary>
    public Instrument GetInstrumentByNumber(int number)
    {
      Instrument instrumentByNumber = (Instrument) null;
      if (this._currentProject != null && this._currentProject.CurrentIdbFile != null)
      {
        foreach (Instrument instrument in this._currentProject.CurrentIdbFile.Instruments)
        {
          if (instrument.Number == number)
          {
            instrumentByNumber = instrument;
            break;
          }
        }
      }
      return instrumentByNumber;
    }

    /// <summary>
    /// First percussion whose Number equals number, under the same null rules as
    /// GetInstrumentByNumber.
    /// </summary>
    public Percussion GetPercussionByNumber(int number)
    {
      Percussion percussionByNumber = (Percussion) null;
      if (this._currentProject != null && this._currentProject.CurrentIdbFile != null)
      {
        foreach (Percussion percussion in this._currentProject.CurrentIdbFile.Percussions)
        {
          if (percussion.Number == number)
          {
            percussionByNumber = percussion;
            break;
          }
        }
      }
      return percussionByNumber;
    }

    /// <summary>
    /// First percussion whose ApplyTimbre is the given timbre. The null check means a null timbre
    /// never matches a percussion that has no applied timbre.
    /// </summary>
    public Percussion GetPercussionByTimbre(Timbre timbre)
    {
      Percussion percussionByTimbre = (Percussion) null;
      if (this._currentProject != null && this._currentProject.CurrentIdbFile != null)
      {
        foreach (Percussion percussion in this._currentProject.CurrentIdbFile.Percussions)
        {
          if (percussion.ApplyTimbre != null && percussion.ApplyTimbre == timbre)
          {
            percussionByTimbre = percussion;
            break;
          }
        }
      }
      return percussionByTimbre;
    }

    /// <summary>
    /// Acts only when the current demo setting is an Ny5PlusDemoSetting of type Lite. With
    /// ToneSubpatchMaximum 4 it recomputes this section's MaxPitch and MinPitch from its current
    /// BasePitch and ignores basePitch. With any other maximum it copies basePitch to every other
    /// section in the current IDB file that shares this section's BasePitch. That branch needs
    /// CurrentIdbFile to be non-null.
    /// </summary>
    public void Ny5PlusToneSetBasePitch(PitchSection pitchSection, int basePitch)
    {
      if (this._currentProject == null || !(this._currentProject.DemoSettings.Current is Ny5PlusDemoSetting current) || current.Type != ProjectType.Lite)
        return;
      if (current.ToneSubpatchMaximum == 4)
      {
        pitchSection.MaxPitch = PitchUtility.GetNy5PlusToneMaxPitchByBasePitch(current.ToneSubpatchMaximum, pitchSection.BasePitch);
        pitchSection.MinPitch = PitchUtility.GetNy5PlusToneMinPitchByBasePitch(current.ToneSubpatchMaximum, pitchSection.BasePitch);
      }
      else
      {
        foreach (Instrument instrument in this._currentProject.CurrentIdbFile.Instruments)
        {
          foreach (PitchSection pitchSection1 in instrument.PitchSections)
          {
            if (pitchSection1 != pitchSection && pitchSection1.BasePitch == pitchSection.BasePitch)
            {
              // Detaching the handler around the assignment keeps PitchSection_PropertyChanged
              // from running for these copied values. Reattaching it right away keeps later edits
              // to that section tracked.
              pitchSection1.PropertyChanged -= new PropertyChangedEventHandler(this.PitchSection_PropertyChanged);
              pitchSection1.BasePitch = basePitch;
              pitchSection1.PropertyChanged += new PropertyChangedEventHandler(this.PitchSection_PropertyChanged);
            }
          }
        }
      }
    }

    public void Ny5PlusToneSetMaxPitch(PitchSection pitchSection)
    {
      if (this._currentProject == null || this._currentProject.DemoSettings.Current is Ny5PlusDemoSetting current && current.Type == ProjectType.Lite)
        return;
    }

    public void Ny5PlusToneSetMinPitch(PitchSection pitchSection)
    {
      if (this._currentProject == null || this._currentProject.DemoSettings.Current is Ny5PlusDemoSetting current && current.Type == ProjectType.Lite)
        return;
    }

    /// <summary>
    /// Imports an NY5 IDB file as an IDB3 in the project's IDB folder and returns the new IdbFile.
    /// Returns null when the file does not exist, when IdbFile2.Open fails, or when conversion
    /// fails. An open project is needed, because the target path is built from
    /// _currentProject.FilePath. Opening passes no progress handler and a default
    /// CancellationToken, so it cannot be cancelled.
    /// </summary>
    public IdbFile OpenNy5Idb(string filePath)
    {
      IdbFile idbFile1 = (IdbFile) null;
      if (!File.Exists(filePath))
        return idbFile1;
      Nyquest.Md2FileConverter.SoundFile.IdbFile2 soundFile = new Nyquest.Md2FileConverter.SoundFile.IdbFile2();
      if (soundFile.Open(filePath, (IProgressHandler) null, new CancellationToken()))
      {
        string directoryName = Path.GetDirectoryName(this._currentProject.FilePath);
        string path1 = QMidiProjectService._idbDirectoryName;
        // Keeps the source file's name with the extension changed: song.idb becomes song.idb3
        // inside the project folder's IDB subfolder.
        string path2_1 = Path.GetFileNameWithoutExtension(filePath) + ".idb3";
        string path2_2 = Path.Combine(Path.Combine(directoryName, path1), path2_1);
        // Creates the temp directory if it is missing, before it is passed to the conversion.
        string tempDirectory = AppUtility.GetTempDirectory();
        if (!Directory.Exists(tempDirectory))
          Directory.CreateDirectory(tempDirectory);
        // The IC series passed to the conversion comes from the current demo setting.
        IDemoSetting currentDemoSetting = this.GetCurrentDemoSetting();
        IcSeries icSeries = this.GetIcSeries(currentDemoSetting);
        IdbFile idbFile2 = this.ConvertIdbFile2ToIdbFile(soundFile, path2_2, tempDirectory, icSeries);
        // If conversion fails, the temp directory is deleted. If it succeeds, the IDB is saved
        // through SaveNewIdbFile at the FilePath the converted object carries.
        if (idbFile2 == null)
          IOUtils.SafeDeleteDirectory(tempDirectory);
        else
          this.SaveNewIdbFile(idbFile2, idbFile2.FilePath);
        idbFile1 = idbFile2;
      }
      return idbFile1;
    }

    /// <summary>
    /// Validates an NY5 IDB and returns the messages found. The accepted sample rate range defaults
    /// to 4000..44100. For an Ny5PlusDemoSetting, the Lite type gets a single error, message 82,
    /// and nothing else is checked. Other Ny5Plus types raise the upper rate limit to 62500 and
    /// also require each SR patch's RomSize to lie within 7..460. Example: a 48000 sub-patch passes
    /// under Ny5Plus but is warned about under any other setting.
    /// </summary>
    public List<Message> CheckNy5IdbFile(
      Nyquest.Md2FileConverter.SoundFile.IdbFile2 ny5IdbFile)
    {
      List<Message> messageList = new List<Message>();
      int num1 = 44100;
      int num2 = 4000;
      if (this.GetCurrentDemoSetting() is Ny5PlusDemoSetting currentDemoSetting)
      {
        if (currentDemoSetting.Type == ProjectType.Lite)
        {
          string message = MessageService.GetMessage(82);
          Message message1 = new Message()
          {
            Description = message,
            Type = MessageType.Error
          };
          messageList.Add(message1);
          return messageList;
        }
        num1 = 62500;
        int num3 = 7;
        int num4 = 460;
        foreach (Nyquest.Md2FileConverter.SoundFile.Patch patch in ny5IdbFile.Patches)
        {
          foreach (SubPatch subPatch in patch.SubPatchs)
          {
            // Only sub-patches with SR patch data are checked. The bounds are inclusive, so 7 and
            // 460 pass while 6 and 461 raise error 2022, which carries both bounds as arguments.
            if (subPatch.HasSRPatchData && (subPatch.SRPatchInfo.Info.RomSize < num3 || subPatch.SRPatchInfo.Info.RomSize > num4))
            {
              string[] args = new string[2]
              {
                num3.ToString(),
                num4.ToString()
              };
              string description = MessageService.GetMessage(2022, args);
              Message m = new Message()
              {
                Type = MessageType.Error,
                Description = description
              };
              MessageService.AddMessage(messageList, m);
            }
          }
        }
      }
      // Every sub-patch of every patch is checked against the rate range chosen above. A rate
      // outside it is a warning, not an error.
      foreach (Nyquest.Md2FileConverter.SoundFile.Patch patch in ny5IdbFile.Patches)
      {
        foreach (SubPatch subPatch in patch.SubPatchs)
        {
          if (subPatch.SubPatchInfo.SampleRate < num2 || subPatch.SubPatchInfo.SampleRate > num1)
          {
            // The warning names the sub-patch by its first PatchDatas entry plus ".wav", so each
            // out-of-range sub-patch needs at least one entry.
            string[] args = new string[1]
            {
              subPatch.PatchDatas[0].FileName + ".wav"
            };
            string description = MessageService.GetMessage(1058, args);
            Message m = new Message()
            {
              Type = MessageType.Warnning,
              Description = description
            };
            MessageService.AddMessage(messageList, m);
          }
        }
      }
      // Drum sub-patches are checked against the same sample rate range and produce the same
      // warning.
      foreach (Nyquest.Md2FileConverter.SoundFile.Patch drum in ny5IdbFile.Drums)
      {
        foreach (SubPatch subPatch in drum.SubPatchs)
        {
          if (subPatch.SubPatchInfo.SampleRate < num2 || subPatch.SubPatchInfo.SampleRate > num1)
          {
            string[] args = new string[1]
            {
              subPatch.PatchDatas[0].FileName + ".wav"
            };
            string description = MessageService.GetMessage(1058, args);
            Message m = new Message()
            {
              Type = MessageType.Warnning,
              Description = description
            };
            MessageService.AddMessage(messageList, m);
          }
        }
      }
      return messageList;
    }
  }
}
