/*
 * Rewrites the encode-algorithm settings held on the pitch sections of instruments and on the
 * timbres of percussions in IDB files, and removes the service's temporary directories.
 * GenerateMappingEncodeAlgorithm works out a source and a target IC series from the runtime types
 * of a key/value mapping. It then resets each element's target-series algorithm object and copies
 * in the mapped value whose key equals the element's source-series object.
 * SetIdbFileEncodeAlgorithm stamps one head/tail setting for a chosen series, creating missing
 * objects first. ChangeNewIdbEncodeAlgorithm reads the series from the current project's demo
 * setting and rewrites head and tail values through lookup tables. ClearIdbTempDirectory stops
 * file watchers before it deletes the tracked directories.
 */
using System;
using System.Collections.Generic;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        /// <summary>
        /// 映射编码算法
        /// </summary>
        public void GenerateMappingEncodeAlgorithm(IdbFile idbFile, Dictionary<IEncodeAlgorithm,IEncodeAlgorithm> mappingEncodeAlgorithms)
        {
            // Source series defaults to NY7, so an empty mapping, or one whose keys match none of
            // the four types checked below, is treated as coming from NY7. When keys of several
            // types are present, the last recognised key in enumeration order decides the series.
            var oldIcSeries = IcSeries.NY7;
            // Only the runtime type of each key is inspected here; the key's contents are compared
            // later, per element, through Equals.
            foreach (var item in mappingEncodeAlgorithms.Keys)
            {
                // A key of any other type leaves the current choice unchanged, so unrecognised
                // entries never switch the series.
                if (item is NxpEncodeAlgorithm)
                {
                    oldIcSeries = IcSeries.NX1;
                }
                else if (item is Ny5PlusEncodeAlgorithm)
                {
                    oldIcSeries = IcSeries.NY5Plus;
                }
                else if (item is Ny6EncodeAlgorithm)
                {
                    oldIcSeries = IcSeries.NY6;
                }
                else if (item is Ny7EncodeAlgorithm)
                {
                    oldIcSeries = IcSeries.NY7;
                }
            }

            // Target series is derived the same way from the mapping's values, also defaulting to
            // NY7. For example, a single entry with a Ny6EncodeAlgorithm key and an
            // NxpEncodeAlgorithm value gives old = NY6 and new = NX1.
            var newIcSeries = IcSeries.NY7;
            // As with the keys, the last value of a recognised type wins, so a mapping that mixes
            // target types resolves to a single series.
            foreach (var item in mappingEncodeAlgorithms.Values)
            {
                if (item is NxpEncodeAlgorithm)
                {
                    newIcSeries = IcSeries.NX1;
                }
                else if (item is Ny5PlusEncodeAlgorithm)
                {
                    newIcSeries = IcSeries.NY5Plus;
                }
                else if (item is Ny6EncodeAlgorithm)
                {
                    newIcSeries = IcSeries.NY6;
                }
                else if (item is Ny7EncodeAlgorithm)
                {
                    newIcSeries = IcSeries.NY7;
                }
            }

            // First pass covers the melodic data: each pitch section of each instrument gets its
            // target-series object rebuilt from the mapping.
            foreach (var instrument in idbFile.Instruments)
            {
                foreach (var item in instrument.PitchSections)
                {
                    // Exactly one of the four target branches runs per section. Inside it, a
                    // branch runs only for a source series that differs from the target; when old
                    // and new are equal, the section is just given a fresh default object.
                    if (newIcSeries == IcSeries.NX1)
                    {
                        // The fresh instance is assigned before any lookup, so a section whose
                        // source object matches no key still ends with a new default NX1 object
                        // rather than keeping its earlier one.
                        item.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                        // The branch reads the section's source-series property, chosen by the old
                        // series, and compares it with the mapping keys.
                        if (oldIcSeries == IcSeries.NY5Plus)
                        {
                            // Linear scan over the entries: the first entry whose key the
                            // section's existing object reports as Equal supplies the new value,
                            // and the break stops the scan there.
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                // Equals is called on the section's property, so that property
                                // must be non-null for the old series, or the call throws
                                // NullReferenceException.
                                if (item.Ny5PlusEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    item.NxpEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY6)
                        {
                            // Same lookup keyed on the NY6 object; the resulting value is assigned
                            // to the NX1 property.
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (item.Ny6EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    item.NxpEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY7)
                        {
                            // Same lookup keyed on the NY7 object; an unmatched section keeps the
                            // default NxpEncodeAlgorithm created above.
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (item.Ny7EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    item.NxpEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                    }
                    else if (newIcSeries == IcSeries.NY5Plus)
                    {
                        // For pitch sections, vibrato is switched off whenever the target is
                        // NY5Plus or NY6. The NX1 and NY7 targets leave it as it was, and
                        // percussion timbres are never touched here.
                        item.Vibrato.IsEnabled = false;
                        // Reset first, so sections with no matching key fall back to a default
                        // Ny5PlusEncodeAlgorithm.
                        item.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                        // The matched mapping value is stored as is on the section, so the section
                        // and the mapping end up referring to the same value.
                        if (oldIcSeries == IcSeries.NX1)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                // First key that the section's NX1 object reports as Equal wins;
                                // later duplicates are never reached.
                                if (item.NxpEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    item.Ny5PlusEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY6)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (item.Ny6EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    item.Ny5PlusEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY7)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (item.Ny7EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    item.Ny5PlusEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                    }
                    else if (newIcSeries == IcSeries.NY6)
                    {
                        // Vibrato is disabled here too, as in the NY5Plus branch, before the NY6
                        // object is reset.
                        item.Vibrato.IsEnabled = false;
                        // Default NY6 object for sections whose source object matches no key.
                        item.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                        if (oldIcSeries == IcSeries.NX1)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (item.NxpEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    item.Ny6EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY5Plus)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                // Lookup keyed on the section's NY5Plus object; the section must
                                // already carry one.
                                if (item.Ny5PlusEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    item.Ny6EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY7)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (item.Ny7EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    item.Ny6EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                    }
                    else if (newIcSeries == IcSeries.NY7)
                    {
                        // The NY7 target resets the object without changing vibrato.
                        item.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                        // Only source series other than NY7 have a branch here, so a NY7-to-NY7
                        // mapping leaves every section with a fresh default object.
                        if (oldIcSeries == IcSeries.NX1)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (item.NxpEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    item.Ny7EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY5Plus)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (item.Ny5PlusEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    item.Ny7EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY6)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (item.Ny6EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    item.Ny7EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // Second pass applies the same old/new matrix to every timbre of every percussion.
            // Unlike the pitch sections, no vibrato flag is changed.
            foreach (var percussion in idbFile.Percussions)
            {
                foreach (var timbre in percussion.Timbres)
                {
                    // Branch on the target series, mirroring the instrument pass element for
                    // element.
                    if (newIcSeries == IcSeries.NX1)
                    {
                        // Fresh NX1 object first, so an unmatched timbre ends with the default.
                        timbre.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                        if (oldIcSeries == IcSeries.NY5Plus)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                // The timbre's NY5Plus object must be non-null, since Equals is
                                // called on it.
                                if (timbre.Ny5PlusEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.NxpEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY6)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny6EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.NxpEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY7)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny7EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.NxpEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                    }
                    else if (newIcSeries == IcSeries.NY5Plus)
                    {
                        // Reset to a default NY5Plus object, then overwrite it if a key matches.
                        timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                        if (oldIcSeries == IcSeries.NX1)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                // Match on the timbre's NX1 object; the first equal key supplies
                                // the value.
                                if (timbre.NxpEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny5PlusEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY6)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny6EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny5PlusEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY7)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny7EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny5PlusEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                    }
                    else if (newIcSeries == IcSeries.NY6)
                    {
                        // Reset to a default NY6 object, then overwrite it if a key matches.
                        timbre.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                        if (oldIcSeries == IcSeries.NX1)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.NxpEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny6EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY5Plus)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny5PlusEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny6EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY7)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny7EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny6EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                    }
                    else if (newIcSeries == IcSeries.NY7)
                    {
                        // Reset to a default NY7 object before the lookups below.
                        timbre.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                        if (oldIcSeries == IcSeries.NX1)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.NxpEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny7EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY5Plus)
                        {
                            // Direct dictionary lookup, which uses the dictionary's key comparer
                            // (GetHashCode plus Equals), not only the Equals override of the
                            // timbre's object.
                            if (mappingEncodeAlgorithms.ContainsKey(timbre.Ny5PlusEncodeAlgorithm))
                            {
                                timbre.Ny7EncodeAlgorithm = mappingEncodeAlgorithms[timbre.Ny5PlusEncodeAlgorithm];
                            }
                            // The scan runs afterwards regardless. When a key passes the Equals
                            // test, its value is the one left on the timbre; otherwise any value
                            // set by the dictionary lookup above remains.
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny5PlusEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny7EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY6)
                        {
                            // Same two-step lookup for a NY6 source: dictionary lookup first, then
                            // the Equals scan, whose match, if any, is assigned last.
                            if (mappingEncodeAlgorithms.ContainsKey(timbre.Ny6EncodeAlgorithm))
                            {
                                timbre.Ny7EncodeAlgorithm = mappingEncodeAlgorithms[timbre.Ny6EncodeAlgorithm];
                            }
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny6EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny7EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                    }
                }
                // The percussion's ApplyTimbre is handled on its own, after its Timbres, and only
                // when it is non-null. It follows the same target/source matrix without the
                // two-step lookup.
                if (percussion.ApplyTimbre != null)
                {
                    // Local alias so the branches below read like the timbre loop.
                    var timbre = percussion.ApplyTimbre;
                    // Target-series branch for the ApplyTimbre, with the same reset-then-map
                    // order.
                    if (newIcSeries == IcSeries.NX1)
                    {
                        timbre.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                        if (oldIcSeries == IcSeries.NY5Plus)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny5PlusEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.NxpEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY6)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny6EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.NxpEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY7)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny7EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.NxpEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                    }
                    else if (newIcSeries == IcSeries.NY5Plus)
                    {
                        // Default NY5Plus object first; a matching key replaces it.
                        timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                        if (oldIcSeries == IcSeries.NX1)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.NxpEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny5PlusEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY6)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny6EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny5PlusEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY7)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny7EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny5PlusEncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                    }
                    else if (newIcSeries == IcSeries.NY6)
                    {
                        // Default NY6 object first; a matching key replaces it.
                        timbre.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                        if (oldIcSeries == IcSeries.NX1)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.NxpEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny6EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY5Plus)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny5PlusEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny6EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY7)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny7EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny6EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                    }
                    else if (newIcSeries == IcSeries.NY7)
                    {
                        // Default NY7 object first; a matching key from NX1, NY5Plus or NY6
                        // replaces it.
                        timbre.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                        if (oldIcSeries == IcSeries.NX1)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.NxpEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny7EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY5Plus)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny5PlusEncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny7EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                        else if (oldIcSeries == IcSeries.NY6)
                        {
                            foreach (var mappingEncodeAlgorithm in mappingEncodeAlgorithms)
                            {
                                if (timbre.Ny6EncodeAlgorithm.Equals(mappingEncodeAlgorithm.Key))
                                {
                                    timbre.Ny7EncodeAlgorithm = mappingEncodeAlgorithm.Value;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 设置 IDB 文件编码算法
        /// </summary>
        public void SetIdbFileEncodeAlgorithm(IdbFile idbFile, IcSeries icSeries, EncodeAlgorithm encodeAlgorithm)
        {
            // A null file is ignored. Null Instruments or Percussions collections are not guarded
            // and would throw in the loops below.
            if (idbFile == null) { return; }
            // Pass over every pitch section of every instrument, writing only the object that
            // belongs to the requested series; the other series' objects are left untouched.
            foreach (var instrument in idbFile.Instruments)
            {
                foreach (var item in instrument.PitchSections)
                {
                    // An icSeries matching none of the four branches changes nothing.
                    if (icSeries == IcSeries.NX1)
                    {
                        // A missing object is created on demand, so after this method the chosen
                        // series' object is non-null on every section. The Equals and ContainsKey
                        // calls elsewhere in this class need it non-null.
                        if (item.NxpEncodeAlgorithm == null)
                        {
                            item.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                        }
                        // Head and Tail receive the same algorithm for NX1, NY6 and NY7.
                        item.NxpEncodeAlgorithm.Head = encodeAlgorithm;
                        item.NxpEncodeAlgorithm.Tail = encodeAlgorithm;
                    }
                    else if (icSeries == IcSeries.NY5Plus)
                    {
                        if (item.Ny5PlusEncodeAlgorithm == null)
                        {
                            item.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                        }
                        // For NY5Plus the encodeAlgorithm argument is not used: Head is always
                        // ADPCM5 and Tail always PCM.
                        item.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                        item.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                    }
                    else if (icSeries == IcSeries.NY6)
                    {
                        if (item.Ny6EncodeAlgorithm == null)
                        {
                            item.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                        }
                        item.Ny6EncodeAlgorithm.Head = encodeAlgorithm;
                        item.Ny6EncodeAlgorithm.Tail = encodeAlgorithm;
                    }
                    else if (icSeries == IcSeries.NY7)
                    {
                        if (item.Ny7EncodeAlgorithm == null)
                        {
                            item.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                        }
                        item.Ny7EncodeAlgorithm.Head = encodeAlgorithm;
                        item.Ny7EncodeAlgorithm.Tail = encodeAlgorithm;
                    }
                }
            }

            // 打击乐
            foreach (var percussion in idbFile.Percussions)
            {
                // Same per-series write for each percussion timbre, creating missing objects
                // first.
                foreach (var timbre in percussion.Timbres)
                {
                    if (icSeries == IcSeries.NX1)
                    {
                        if (timbre.NxpEncodeAlgorithm == null)
                        {
                            timbre.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                        }
                        timbre.NxpEncodeAlgorithm.Head = encodeAlgorithm;
                        timbre.NxpEncodeAlgorithm.Tail = encodeAlgorithm;
                    }
                    else if (icSeries == IcSeries.NY5Plus)
                    {
                        if (timbre.Ny5PlusEncodeAlgorithm == null)
                        {
                            timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                        }
                        // As with pitch sections, NY5Plus timbres get the fixed ADPCM5 head and
                        // PCM tail.
                        timbre.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                        timbre.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                    }
                    else if (icSeries == IcSeries.NY6)
                    {
                        if (timbre.Ny6EncodeAlgorithm == null)
                        {
                            timbre.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                        }
                        timbre.Ny6EncodeAlgorithm.Head = encodeAlgorithm;
                        timbre.Ny6EncodeAlgorithm.Tail = encodeAlgorithm;
                    }
                    else if (icSeries == IcSeries.NY7)
                    {
                        if (timbre.Ny7EncodeAlgorithm == null)
                        {
                            timbre.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                        }
                        timbre.Ny7EncodeAlgorithm.Head = encodeAlgorithm;
                        timbre.Ny7EncodeAlgorithm.Tail = encodeAlgorithm;
                    }
                }
                // The ApplyTimbre is covered too when present, so it ends up with the same
                // settings as the timbres.
                if (percussion.ApplyTimbre != null)
                {
                    if (icSeries == IcSeries.NX1)
                    {
                        if (percussion.ApplyTimbre.NxpEncodeAlgorithm == null)
                        {
                            percussion.ApplyTimbre.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                        }
                        percussion.ApplyTimbre.NxpEncodeAlgorithm.Head = encodeAlgorithm;
                        percussion.ApplyTimbre.NxpEncodeAlgorithm.Tail = encodeAlgorithm;
                    }
                    else if (icSeries == IcSeries.NY5Plus)
                    {
                        if (percussion.ApplyTimbre.Ny5PlusEncodeAlgorithm == null)
                        {
                            percussion.ApplyTimbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                        }
                        // Fixed NY5Plus pair again, independent of the argument.
                        percussion.ApplyTimbre.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                        percussion.ApplyTimbre.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                    }
                    else if (icSeries == IcSeries.NY6)
                    {
                        if (percussion.ApplyTimbre.Ny6EncodeAlgorithm == null)
                        {
                            percussion.ApplyTimbre.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                        }
                        percussion.ApplyTimbre.Ny6EncodeAlgorithm.Head = encodeAlgorithm;
                        percussion.ApplyTimbre.Ny6EncodeAlgorithm.Tail = encodeAlgorithm;
                    }
                    else if (icSeries == IcSeries.NY7)
                    {
                        if (percussion.ApplyTimbre.Ny7EncodeAlgorithm == null)
                        {
                            percussion.ApplyTimbre.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                        }
                        percussion.ApplyTimbre.Ny7EncodeAlgorithm.Head = encodeAlgorithm;
                        percussion.ApplyTimbre.Ny7EncodeAlgorithm.Tail = encodeAlgorithm;
                    }
                }
            }
        }

        /// <summary>
        /// 更新后面新添加的 IDb 文档的编码算法，解决更改芯片方案后才添加 IDb 不能保持原YES 更改后的编码方案的问题
        /// </summary>
        public void ChangeNewIdbEncodeAlgorithm(EncodeAlgorithmMapping mapping)
        {
            // With no current project the method does nothing.
            if (_currentProject != null)
            {
                // Series defaults to NY7; a current demo setting of a type not tested below also
                // leaves it at NY7.
                var icSeries = IcSeries.NY7;
                // The series comes from the runtime type of the project's current demo setting,
                // not from the IDB data itself.
                if (_currentProject.DemoSettings.Current != null)
                {
                    if (_currentProject.DemoSettings.Current is Ny5PlusDemoSetting)
                    {
                        icSeries = IcSeries.NY5Plus;
                    }
                    else if (_currentProject.DemoSettings.Current is Ny6DemoSetting)
                    {
                        icSeries = IcSeries.NY6;
                    }
                    else if (_currentProject.DemoSettings.Current is Nx1DemoSetting)
                    {
                        icSeries = IcSeries.NX1;
                    }
                }
                else
                {
                    // No current demo setting means no series can be chosen, so the method returns
                    // without touching any file.
                    return;
                }
                // Mapping and both of its tables must be non-null; otherwise nothing is remapped.
                if (mapping != null && mapping.Head != null && mapping.Tail != null)
                {
                    // Only the object of the selected series is rewritten on each element, across
                    // every IDB file in the current project.
                    if (icSeries == IcSeries.NX1)
                    {
                        foreach (var idbFile in _currentProject.IdbFiles)
                        {
                            foreach (var instrument in idbFile.Instruments)
                            {
                                foreach (var item in instrument.PitchSections)
                                {
                                    // Head and Tail are looked up in separate tables, and a value
                                    // absent from its table is kept. The NX1 object must exist on
                                    // every section, as SetIdbFileEncodeAlgorithm ensures, or the
                                    // property access throws.
                                    if (mapping.Head.ContainsKey(item.NxpEncodeAlgorithm.Head))
                                    {
                                        // One lookup per value, with no chaining: with Head
                                        // entries A→B and B→C, a section whose Head is A ends with
                                        // B, not C.
                                        item.NxpEncodeAlgorithm.Head = mapping.Head[item.NxpEncodeAlgorithm.Head];
                                    }
                                    // Tail is mapped independently of Head, so a section can
                                    // change one, both or neither.
                                    if (mapping.Tail.ContainsKey(item.NxpEncodeAlgorithm.Tail))
                                    {
                                        item.NxpEncodeAlgorithm.Tail = mapping.Tail[item.NxpEncodeAlgorithm.Tail];
                                    }
                                }
                            }
                            // Percussion timbres are remapped the same way; the ApplyTimbre of a
                            // percussion is not touched by this method.
                            foreach (var percussion in idbFile.Percussions)
                            {
                                foreach (var timbre in percussion.Timbres)
                                {
                                    if (mapping.Head.ContainsKey(timbre.NxpEncodeAlgorithm.Head))
                                    {
                                        timbre.NxpEncodeAlgorithm.Head = mapping.Head[timbre.NxpEncodeAlgorithm.Head];
                                    }
                                    if (mapping.Tail.ContainsKey(timbre.NxpEncodeAlgorithm.Tail))
                                    {
                                        timbre.NxpEncodeAlgorithm.Tail = mapping.Tail[timbre.NxpEncodeAlgorithm.Tail];
                                    }
                                }
                            }
                        }
                    }
                    else if (icSeries == IcSeries.NY5Plus)
                    {
                        // NY5Plus branch: same head/tail remap applied to the
                        // Ny5PlusEncodeAlgorithm objects.
                        foreach (var idbFile in _currentProject.IdbFiles)
                        {
                            foreach (var instrument in idbFile.Instruments)
                            {
                                foreach (var item in instrument.PitchSections)
                                {
                                    if (mapping.Head.ContainsKey(item.Ny5PlusEncodeAlgorithm.Head))
                                    {
                                        item.Ny5PlusEncodeAlgorithm.Head = mapping.Head[item.Ny5PlusEncodeAlgorithm.Head];
                                    }
                                    if (mapping.Tail.ContainsKey(item.Ny5PlusEncodeAlgorithm.Tail))
                                    {
                                        item.Ny5PlusEncodeAlgorithm.Tail = mapping.Tail[item.Ny5PlusEncodeAlgorithm.Tail];
                                    }
                                }
                            }
                            foreach (var percussion in idbFile.Percussions)
                            {
                                foreach (var timbre in percussion.Timbres)
                                {
                                    if (mapping.Head.ContainsKey(timbre.Ny5PlusEncodeAlgorithm.Head))
                                    {
                                        timbre.Ny5PlusEncodeAlgorithm.Head = mapping.Head[timbre.Ny5PlusEncodeAlgorithm.Head];
                                    }
                                    if (mapping.Tail.ContainsKey(timbre.Ny5PlusEncodeAlgorithm.Tail))
                                    {
                                        timbre.Ny5PlusEncodeAlgorithm.Tail = mapping.Tail[timbre.Ny5PlusEncodeAlgorithm.Tail];
                                    }
                                }
                            }
                        }
                    }
                    else if (icSeries == IcSeries.NY6)
                    {
                        // NY6 branch: same head/tail remap applied to the Ny6EncodeAlgorithm
                        // objects.
                        foreach (var idbFile in _currentProject.IdbFiles)
                        {
                            foreach (var instrument in idbFile.Instruments)
                            {
                                foreach (var item in instrument.PitchSections)
                                {
                                    if (mapping.Head.ContainsKey(item.Ny6EncodeAlgorithm.Head))
                                    {
                                        item.Ny6EncodeAlgorithm.Head = mapping.Head[item.Ny6EncodeAlgorithm.Head];
                                    }
                                    if (mapping.Tail.ContainsKey(item.Ny6EncodeAlgorithm.Tail))
                                    {
                                        item.Ny6EncodeAlgorithm.Tail = mapping.Tail[item.Ny6EncodeAlgorithm.Tail];
                                    }
                                }
                            }
                            foreach (var percussion in idbFile.Percussions)
                            {
                                foreach (var timbre in percussion.Timbres)
                                {
                                    if (mapping.Head.ContainsKey(timbre.Ny6EncodeAlgorithm.Head))
                                    {
                                        timbre.Ny6EncodeAlgorithm.Head = mapping.Head[timbre.Ny6EncodeAlgorithm.Head];
                                    }
                                    if (mapping.Tail.ContainsKey(timbre.Ny6EncodeAlgorithm.Tail))
                                    {
                                        timbre.Ny6EncodeAlgorithm.Tail = mapping.Tail[timbre.Ny6EncodeAlgorithm.Tail];
                                    }
                                }
                            }
                        }
                    }
                    else if (icSeries == IcSeries.NY7)
                    {
                        // NY7 branch, also reached when the demo setting's type matched none of
                        // the checks above.
                        foreach (var idbFile in _currentProject.IdbFiles)
                        {
                            foreach (var instrument in idbFile.Instruments)
                            {
                                foreach (var item in instrument.PitchSections)
                                {
                                    if (mapping.Head.ContainsKey(item.Ny7EncodeAlgorithm.Head))
                                    {
                                        item.Ny7EncodeAlgorithm.Head = mapping.Head[item.Ny7EncodeAlgorithm.Head];
                                    }
                                    if (mapping.Tail.ContainsKey(item.Ny7EncodeAlgorithm.Tail))
                                    {
                                        item.Ny7EncodeAlgorithm.Tail = mapping.Tail[item.Ny7EncodeAlgorithm.Tail];
                                    }
                                }
                            }
                            foreach (var percussion in idbFile.Percussions)
                            {
                                foreach (var timbre in percussion.Timbres)
                                {
                                    if (mapping.Head.ContainsKey(timbre.Ny7EncodeAlgorithm.Head))
                                    {
                                        timbre.Ny7EncodeAlgorithm.Head = mapping.Head[timbre.Ny7EncodeAlgorithm.Head];
                                    }
                                    if (mapping.Tail.ContainsKey(timbre.Ny7EncodeAlgorithm.Tail))
                                    {
                                        timbre.Ny7EncodeAlgorithm.Tail = mapping.Tail[timbre.Ny7EncodeAlgorithm.Tail];
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 清理 IDB 音色数据临时目录
        /// </summary>
        public void ClearIdbTempDirectory()
        {
            // Any exception in the steps below is swallowed. If one is thrown partway, the
            // remaining directories are skipped and the lists that have not yet been cleared keep
            // their entries.
            try
            {
                // Watchers are cleared first, so the directories are deleted only after file
                // watching has stopped.
                ClearAllFileWatcher();

                // Every tracked IDB temp directory is handed to SafeDeleteDirectory.
                foreach (var item in _idbTempDirectories)
                {
                    Nyquest.Core.IOUtils.SafeDeleteDirectory(item);
                }
                // The list is emptied only after the loop, so a later call does not try to delete
                // the same paths again.
                _idbTempDirectories.Clear();

                // Same delete-then-clear sequence for the directories recorded in
                // _midTempDirectories.
                foreach (var item in _midTempDirectories)
                {
                    Nyquest.Core.IOUtils.SafeDeleteDirectory(item);
                }
                // After a run with no exception, both directory lists are empty.
                _midTempDirectories.Clear();
            }
            catch
            {
            }
        }
    }
}
