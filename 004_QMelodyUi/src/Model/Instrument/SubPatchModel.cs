/*
 * Models a sub-patch node whose pitch range and synthesis mode are derived from its
 * AudioPatchModel children rather than stored. A read looks for the first child in Head mode,
 * falls back to the first child in Tail mode, and returns -1 when neither exists. A write copies
 * the value to every AudioPatchModel child. Mode is reported as HeadAndTail, Head, Tail or UnKnow,
 * depending on which of those children are present. The node's Name, which is also its label, and
 * its Type are stored here.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Model.Instrument
{
    public class SubPatchModel : AbstractSynthesize, IPatch
    {
        public SubPatchModel()
        {

        }
        public PatchType Type
        {
            get => _type;
            set
            {
                _type = value;
                RaisePropertyChanged(nameof(Type));
            }
        }

        public override SynthesizedMode Mode
        {
            get => GetSynthesizedMode();
        }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged(nameof(Name));
                RaisePropertyChanged(nameof(DisplayName));
            }
        }

        public override int BasePitch
        {
            get => GetBasePitch();
            set
            {
                // The value goes to every child, so each child's own setter applies its equality
                // check and notifies. This node then raises BasePitch even when nothing changed.
                SetBasePitch(value);
                RaisePropertyChanged(nameof(BasePitch));
            }
        }

        public override int MaxPitch
        {
            get => GetMaxPitch();
            set
            {
                SetMaxPitch(value);
                RaisePropertyChanged(nameof(MaxPitch));
            }
        }

        public override int MinPitch
        {
            get => GetMinPitch();
            set
            {
                SetMinPitch(value);
                RaisePropertyChanged(nameof(MinPitch));
            }
        }

        private int GetBasePitch()
        {
            // Only a Children list that is an ObservableCollection of AudioPatchModel counts. Any
            // other list type, a null list or an empty list gives -1.
            var patchList = Children as ObservableCollection<AudioPatchModel>; 
            if(patchList == null || patchList.Count <= 0)
                return -1;
            // Head takes priority. With a Head child at pitch 60 and a Tail child at 48, the
            // result is 60; with only the Tail child it is 48; with neither, it is -1.
            var headModel = GetAudioPatchModel(SynthesizedMode.Head);
            if(headModel == null)
            {
                var tailModel = GetAudioPatchModel(SynthesizedMode.Tail);
                return tailModel?.BasePitch ?? -1;
            }
            else
            {
                return headModel.BasePitch;
            }
        }

        private void SetBasePitch(int value)
        {
            // This loop walks any Children list, whatever its concrete type, and updates only the
            // items that are AudioPatchModel, skipping all others.
            if(Children == null) return;
            foreach (var child in Children)
            {
                var model = child as AudioPatchModel;
                if(model != null)
                    model.BasePitch = value;
            }
        }

        private int GetMaxPitch()
        {
            var patchList = Children as ObservableCollection<AudioPatchModel>;
            if (patchList == null || patchList.Count <= 0)
                return -1;
            var headModel = GetAudioPatchModel(SynthesizedMode.Head);
            if (headModel == null)
            {
                var tailModel = GetAudioPatchModel(SynthesizedMode.Tail);
                return tailModel?.MaxPitch ?? -1;
            }
            else
            {
                return headModel.MaxPitch;
            }
        }

        /// <summary>
        /// Writes MaxPitch to every AudioPatchModel child in the same way as SetBasePitch.
        /// GetMinPitch and SetMinPitch below follow the same Head-then-Tail pattern.
        /// </summary>
        private void SetMaxPitch(int value)
        {
            if (Children == null) return;
            foreach (var child in Children)
            {
                var model = child as AudioPatchModel;
                if (model != null)
                    model.MaxPitch = value;
            }
        }

        private int GetMinPitch()
        {
            var patchList = Children as ObservableCollection<AudioPatchModel>;
            if (patchList == null || patchList.Count <= 0)
                return -1;
            var headModel = GetAudioPatchModel(SynthesizedMode.Head);
            if (headModel == null)
            {
                var tailModel = GetAudioPatchModel(SynthesizedMode.Tail);
                return tailModel?.MinPitch ?? -1;
            }
            else
            {
                return headModel.MinPitch;
            }
        }

        private void SetMinPitch(int value)
        {
            if (Children == null) return;
            foreach (var child in Children)
            {
                var model = child as AudioPatchModel;
                if (model != null)
                    model.MinPitch = value;
            }
        }
        
        private SynthesizedMode GetSynthesizedMode()
        {
            var headModel = GetAudioPatchModel(SynthesizedMode.Head);
            var tailModel = GetAudioPatchModel(SynthesizedMode.Tail);
            // With both Head and Tail children the mode is HeadAndTail. With only Head it is Head,
            // and with only Tail it is Tail. With neither, including a missing or differently
            // typed Children list, it is UnKnow.
            if(headModel != null && tailModel != null)
                return SynthesizedMode.HeadAndTail;
            
            if (headModel == null)
            {
                return tailModel == null ? SynthesizedMode.UnKnow : SynthesizedMode.Tail;
            }
            else
            {
                return SynthesizedMode.Head;
            }
        }

        /// <summary>
        /// Returns the first child whose Mode equals the requested mode, or null if there is none.
        /// ToList copies the child references before the loop, and any exception during the search
        /// also gives null.
        /// </summary>
        public AudioPatchModel GetAudioPatchModel(SynthesizedMode mode)
        {
            try
            {
                var patchList = (Children as ObservableCollection<AudioPatchModel>)?.ToList();
                if (patchList == null) return null;
                AudioPatchModel patchModel = null;
                foreach (var patch in patchList)
                {
                    if (patch.Mode == mode)
                    {
                        patchModel = patch;
                        break;
                    }
                }

                return patchModel;
            }
            catch (Exception e)
            {
                var message = e.Message;
                return null;
            }
        }

        public void SetName(string name)
        {
            Name = name;
        }

        /// <summary>
        /// DisplayName reads Name, which is why the Name setter also raises DisplayName.
        /// </summary>
        public override string DisplayName => Name;

        private PatchType _type;
        private string _name;
    }
}
