/*
 * Keeps one pooled SoundObject per Pid in step with incoming state data, spawning objects for new
 * ids, despawning ones that disappear, and passing each object its data through ApplyData. Full
 * updates reconcile the whole id set against the state, while partial updates touch only the ids
 * listed in SoundObjectChanges and never remove anything. The reactive dictionary is exposed
 * read-only so other code can watch additions and removals.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using ModestTree.Util;
using UniRx;
using System.Linq;

namespace ModestTree.Mellevo.Explorer
{
    public class SoundObjectController : DisposableCollectorBase
    {
        private readonly SoundObject.Pool _soundObjectPool;
        private readonly ModelManager _modelManager;

        private readonly ReactiveDictionary<Pid, SoundObject> _soundObjects = new ReactiveDictionary<Pid, SoundObject>();
        public IEnumerable<SoundObject> SoundObjects => _soundObjects.Values;
        public IReadOnlyReactiveDictionary<Pid, SoundObject> SoundObjectDictionary => _soundObjects;

        public SoundObjectController(
            SoundObject.Pool soundObjectPool,
            ModelManager modelManager)
        {
            _soundObjectPool = soundObjectPool;
            _modelManager = modelManager;
        }

        public override void Dispose()
        {
            Cleanup();
            base.Dispose();
        }

        public void Cleanup()
        {
            ClearSoundObjects();
        }

        /// <summary>
        /// Despawns every object back to the pool before clearing; the loop does not change the
        /// dictionary, so iterating Values is allowed.
        /// </summary>
        public void ClearSoundObjects()
        {
            foreach (var soundObject in _soundObjects.Values)
            {
                _soundObjectPool.Despawn(soundObject);
            }
            _soundObjects.Clear();
        }

        public void Reinitialize()
        {
            Cleanup();
        }

        /// <summary>
        /// Returns null for unknown ids rather than throwing.
        /// </summary>
        public SoundObject GetSoundObject(Pid id)
        {
            if (_soundObjects.TryGetValue(id, out var soundObject))
            {
                return soundObject;
            }

            return null;
        }

        /// <summary>
        /// Spawns an object for an unseen id; isNew tells ApplyData whether the object was just
        /// spawned, and no StateData is passed.
        /// </summary>
        public void OnSoundObjectChanged(SoundObjectData data)
        {
            bool isNew = false;
            SoundObject soundObject;
            if (!_soundObjects.TryGetValue(data.Id, out soundObject))
            {
                soundObject = AddSoundObject(data.Id);
                isNew = true;
            }

            soundObject.ApplyData(data, null, isNew, false);
        }

        public void ApplySoundObjectChanges(StateData stateData, bool applyFull, bool stateChange)
        {
            if (applyFull)
            {
                var soundObjectIds = stateData.GetSoundObjectIds();
                // Snapshot taken before removal, so the dictionary can change while this list is
                // walked and the add step can tell which ids were already present. Example:
                // existing {A,B}, state {B,C}: A is despawned, C spawned, then B and C both get
                // their data.
                var existingSoundObjectIds = _soundObjects.Keys.ToList();
                for (int i = 0; i < existingSoundObjectIds.Count; i++)
                {
                    if (!soundObjectIds.Contains(existingSoundObjectIds[i]))
                    {
                        RemoveSoundObject(existingSoundObjectIds[i]);
                    }
                }

                foreach (var soundObjectId in soundObjectIds)
                {
                    if (!existingSoundObjectIds.Contains(soundObjectId))
                    {
                        AddSoundObject(soundObjectId);
                    }
                }

                // Every object, old or new, gets its data here with applyFull, which is true in
                // this branch.
                foreach (var soundObject in _soundObjects.Values)
                {
                    soundObject.ApplyData(stateData.GetSoundObjectChangeData(soundObject.Id, false), stateData, applyFull, stateChange);
                }
            }
            else if (stateData.SoundObjectChanges != null)
            {
                foreach (var soundObjectData in stateData.SoundObjectChanges.Values)
                {
                    SoundObject soundObject;
                    if (!_soundObjects.TryGetValue(soundObjectData.Id, out soundObject))
                    {
                        // A newly spawned object is applied as full even in a partial update.
                        soundObject = AddSoundObject(soundObjectData.Id);
                        soundObject.ApplyData(soundObjectData, stateData, true, stateChange);
                    }
                    else
                    {
                        soundObject.ApplyData(soundObjectData, stateData, applyFull, stateChange);
                    }
                }
            }
        }

        /// <summary>
        /// Dictionary.Add throws on an existing id, so every caller checks the dictionary first;
        /// the pool gets the id and ScalarRoot's transform.
        /// </summary>
        private SoundObject AddSoundObject(Pid id)
        {
            var soundObject = _soundObjectPool.Spawn(id, _modelManager.ScalarRoot.transform);
            _soundObjects.Add(id, soundObject);

            return soundObject;
        }

        /// <summary>
        /// Unknown ids are ignored; the entry leaves the dictionary before the object goes back to
        /// the pool.
        /// </summary>
        private void RemoveSoundObject(Pid id)
        {
            SoundObject soundObject;
            if (_soundObjects.TryGetValue(id, out soundObject))
            {
                _soundObjects.Remove(id);
                _soundObjectPool.Despawn(soundObject);
            }
        }
    }
}
