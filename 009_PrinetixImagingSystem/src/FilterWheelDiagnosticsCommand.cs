/*
 * Checks the filter wheel's timing by homing it and then timing six single-position moves
 * clockwise and six counterclockwise. A direction is marked failed when any of its moves takes
 * more than 1.3 times a reference time taken from that direction's own sorted times. DoTask does
 * the steps in order: homing, the clockwise pass and check, then the counterclockwise pass and
 * check, reusing one array and one stopwatch. Callers read the results afterwards through
 * IsCWDiagSuccessful and IsCCWDiagSuccessful.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Windows.Threading;
using Prinetix.CommandLib;

namespace Prinetix.ImagingSystem
{
    public class FilterWheelDiagnosticsCommand : BaseCommand
    {
        /// <summary>
        /// Number of wheel positions; it sets how many timed moves make one full turn and the size
        /// of the timing array.
        /// </summary>
        private const int _NumOfPositions = 6;

        private BaseImagingSystemViewModel _ImagingSystem;
        private Dispatcher _CallingDispatcher;

        /// <summary>
        /// Both flags start true and DoTask sets each back to true before its check, so a run only
        /// reports failures found in that run.
        /// </summary>
        private bool _IsCWDiagSuccessful = true;
        private bool _IsCCWDiagSuccessful = true;

        public FilterWheelDiagnosticsCommand(BaseImagingSystemViewModel imagingSystem, 
            Dispatcher callingDispatcher)
        {
            _ImagingSystem = imagingSystem;
            _CallingDispatcher = callingDispatcher;      
        }

        protected override void DoTask()
        {
            double dAvgMoveTime = 0;
            double[] dMoveTimes = new double[_NumOfPositions];
            Stopwatch sw = new Stopwatch();

            // set homing flag
            _ImagingSystem.IsFilterWheelHoming = true;
            // move filter wheel to home position
            ImagingSystemHelper.MoveFilterWheelToHomePosition(_ImagingSystem, _CallingDispatcher);
            int iPosition = -1;
            // Polls up to 24 times at 500 ms, about 12 seconds, until the reported position is 6
            // or 0; if neither shows up the loop still ends and the timing passes run.
            for (int i = 0; i < 24; i++)
            {
                Thread.Sleep(500);
                iPosition = ImagingSystemHelper.GetFilterWheelPosition(_ImagingSystem, _CallingDispatcher);
                if (iPosition == _NumOfPositions | iPosition == 0)
                {
                    break;
                }
            }
            _ImagingSystem.IsFilterWheelHoming = false;

            // turn the filter wheel 360 degree clockwise
            for (int i = 0; i < _NumOfPositions; i++)
            {
                sw.Reset();
                sw.Start();
                ImagingSystemHelper.MoveFilterWheelClockwise(_ImagingSystem, _CallingDispatcher);
                sw.Stop();
                // The stopwatch wraps only the move call, so each entry is that one call's
                // duration in whole milliseconds.
                dMoveTimes[i] = sw.ElapsedMilliseconds;
            }

            _IsCWDiagSuccessful = true;
            Array.Sort(dMoveTimes);
            // After the ascending sort, index 3 is the fourth smallest of six times. Example: 100,
            // 102, 105, 110, 112 and 150 give 110 and a limit of 143, so the 150 ms move fails the
            // check.
            dAvgMoveTime = dMoveTimes[3];
            foreach (double time in dMoveTimes)
            {
                double dTime = (double)time;
                if (dTime > 1.3 * dAvgMoveTime)
                {
                    _IsCWDiagSuccessful = false;
                    break;
                }
            }

            // Zeroes the array so that no clockwise times are left before the counterclockwise
            // pass fills it.
            Array.Clear(dMoveTimes, 0, dMoveTimes.Length);

            // turn the filter wheel 360 degree counter clockwise
            for (int i = 0; i < _NumOfPositions; i++)
            {
                sw.Reset();
                sw.Start();
                ImagingSystemHelper.MoveFilterWheelCounterclockwise(_ImagingSystem, _CallingDispatcher);
                sw.Stop();
                dMoveTimes[i] = sw.ElapsedMilliseconds;
            }

            _IsCCWDiagSuccessful = true;
            Array.Sort(dMoveTimes);
            // Same rule as the clockwise pass, with the reference time taken from this pass's own
            // sorted values.
            dAvgMoveTime = dMoveTimes[3];
            foreach (double time in dMoveTimes)
            {
                double dTime = (double)time;
                if (dTime > 1.3 * dAvgMoveTime)
                {
                    _IsCCWDiagSuccessful = false;
                    break;
                }
            }
        }

        public bool IsCWDiagSuccessful
        {
            get { return _IsCWDiagSuccessful; }
            set { _IsCWDiagSuccessful = value; }
        }

        public bool IsCCWDiagSuccessful
        {
            get { return _IsCCWDiagSuccessful; }
            set { _IsCCWDiagSuccessful = value; }
        }

    }
}
