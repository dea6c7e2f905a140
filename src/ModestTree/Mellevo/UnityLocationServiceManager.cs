/*
 * Shares Unity's single location service among any number of handles. The first handle added
 * starts the service with its own accuracy and distance. Later additions restart it only when the
 * smallest values across all handles change, and removing the last handle stops it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class UnityLocationServiceManager
    {
        public void AddLocationHandle(UnityLocationServiceHandle handle)
        {
            this._handles.Add(handle);
            // The set ignores a handle added twice, but the recompute still runs, so it also picks
            // up values changed on handles already held.
            if (_isRunning)
            {
                UpdateLocationService();
            }
            else
            {
                // start first time
                this._currentDesiredAccuracyInMeters = handle.DesiredAccuracyInMeters;
                this._currentUpdateDistanceInMeters = handle.UpdateDistanceInMeters;
                Input.location.Start(_currentDesiredAccuracyInMeters, _currentUpdateDistanceInMeters);
                _isRunning = true;
            }
        }

        public void RemoveLocationHandle(UnityLocationServiceHandle handle)
        {
            if (this._handles.Remove(handle))
            {
                // Removing any other handle keeps the current settings; they are recomputed only
                // on the next add.
                if (_handles.Count == 0)
                {
                    Input.location.Stop();
                    _isRunning = false;
                }
            }
        }

        private void UpdateLocationService()
        {
            // The tightest request wins. For example, handles asking for 10 and 5 metres give 5,
            // which triggers a stop and a restart.
            var desiredAccuracyInMeters = _handles.Select(h => h.DesiredAccuracyInMeters).Min();
            var updateDistanceInMeters = _handles.Select(h => h.UpdateDistanceInMeters).Min();
            if (desiredAccuracyInMeters != _currentDesiredAccuracyInMeters ||
                updateDistanceInMeters != _currentUpdateDistanceInMeters)
            {
                Input.location.Stop();
                _currentDesiredAccuracyInMeters = desiredAccuracyInMeters;
                _currentUpdateDistanceInMeters = updateDistanceInMeters;
                Input.location.Start(_currentDesiredAccuracyInMeters, _currentUpdateDistanceInMeters);

            }
        }

        private float _currentDesiredAccuracyInMeters;
        private float _currentUpdateDistanceInMeters;
        private HashSet<UnityLocationServiceHandle> _handles = new HashSet<UnityLocationServiceHandle>();
        /// <summary>
        /// Cleared on the last removal, so a later add starts afresh from that handle's values.
        /// </summary>
        private bool _isRunning = false;
    }

    public class UnityLocationServiceHandle
    {
        public float DesiredAccuracyInMeters;
        public float UpdateDistanceInMeters;

        public UnityLocationServiceHandle(float desiredAccuracyInMeters = 10f, float updateDistanceInMeters = 10f)
        {
            this.DesiredAccuracyInMeters = desiredAccuracyInMeters;
            this.UpdateDistanceInMeters = updateDistanceInMeters;
        }
    }
}
