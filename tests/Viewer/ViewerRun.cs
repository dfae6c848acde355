using System.Drawing;
using System.Net;
using GarvoNia.Chassis;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
using GarvoNia.PeldeLia.nVisionDataViewer;
using NVisionGauge;
using ZedGraph;
using static GarvoNia.PeldeLia.nVisionDataViewer.DownloadChassisRunsForm;

namespace PeldeLia.Tests.Viewer
{
    /// <summary>
    /// A run recorded by the nVision stand-in and downloaded by GarvoNia's ChassisnVision over TCP, as
    /// the data viewer receives it, with the modules and units DownloadChassisRunsForm would graph:
    /// Lower on the left in kPa, Upper on the right in its default unit.
    /// </summary>
    public sealed class ViewerRun : IDisposable
    {
        public const string Collection = "nVision gauge";

        private readonly Gauge _gauge = new Gauge(0);

        public ChassisnVision Chassis { get; }
        public int Run { get; } = 0;
        public GraphModule Left { get; }
        public GraphModule Right { get; }
        public Unit LeftUnit { get; }
        public Unit RightUnit { get; }
        /// <summary>The points the gauge recorded, and when (19:37:37 on its clock, an afternoon hour).</summary>
        public int Points { get; }
        public DateTime Start { get; }

        public ViewerRun()
        {
            _gauge.ClockOffset = DateTime.Today.AddHours(19).AddMinutes(37).AddSeconds(37) - DateTime.Now;
            _gauge.Start();
            CommBase comm = new CommTCP(IPAddress.Loopback, _gauge.Port);
            comm.NewLine = ChassisnVision.NewLine;
            comm.Open();
            ChassisBase.ChassisState state;
            if (!ChassisnVision.Identify(ref comm, out state))
            {
                throw new InvalidOperationException("stand-in not identified");
            }
            Chassis = new ChassisnVision(ref comm, state);
            Chassis.Connect(true, false);
            Chassis.MonitorChassis = true;

            // DownloadChassisRunsForm's Record button, enabled from firmware 14 on (its constructor
            // cannot run here: it makes a WPF dialog), as _btnToggleRecord_Click presses it.
            if (Chassis.FirmwareVersionMajor < 14)
            {
                throw new InvalidOperationException("Record is disabled for firmware " + Chassis.FirmwareVersion);
            }
            Chassis.GetRecordingStatus();
            Chassis.StartRecording(null);
            WaitFor(() => { lock (_gauge.SyncRoot) { return _gauge.Runs.Count == 1 && _gauge.Runs[0].NumPoints >= 12; } });
            Chassis.GetRecordingStatus();
            Chassis.StopRecording();
            lock (_gauge.SyncRoot) { Points = _gauge.Runs[0].NumPoints; Start = _gauge.Runs[0].Start; }
            // The viewer's row for the run tells when it is downloaded (the monitor reads the last
            // count once it sees the recording stopped); then every module, not module 0 alone.
            WaitFor(() => Chassis.NumRuns == 1);
            XDisplay.Ensure();
            DataViewerRunProgress row = new DataViewerRunProgress(Chassis, Run);
            WaitFor(() => row.Complete && Chassis.RunDownloadProgress(Run) == 1);
            Chassis.MonitorChassis = false;

            // The graph list as InitGraph builds it: a module at position 1 is Lower, at 2 Upper.
            for (int module = 0; module < Chassis.RunNumModules(Run); module++)
            {
                int position = Chassis.RunModulePosition(Run, module);
                if (position == 1)
                {
                    Left = new GraphModule(GraphModule.Module.Lower, Chassis.RunModuleModel(Run, position), position, module);
                }
                else if (position == 2)
                {
                    Right = new GraphModule(GraphModule.Module.Upper, Chassis.RunModuleModel(Run, position), position, module);
                }
            }
            LeftUnit = Chassis.RunAvailableUnits(Run, Left.ModuleNumber).Single(u => u.Value == Unit.Units.kPa);
            RightUnit = Chassis.RunDefaultUnit(Run, Right.ModuleNumber);
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 600 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            if (!condition())
            {
                throw new TimeoutException("stand-in run not recorded and downloaded");
            }
        }

        /// <summary>The on-screen graph the PDF export draws: the run's left and right curves.</summary>
        public ZedGraphControl Graph()
        {
            XDisplay.Ensure();
            ZedGraphControl graph = new ZedGraphControl { Size = new Size(800, 500) };
            graph.GraphPane.AddCurve(LeftUnit.ToString(), null, Chassis.RunSamples(Run, Left.ModuleNumber).Select(v => (double)v).ToArray(), Color.FromArgb(0, 156, 255), SymbolType.None);
            graph.GraphPane.AddCurve(RightUnit.ToString(), null, Chassis.RunSamples(Run, Right.ModuleNumber).Select(v => (double)v).ToArray(), Color.Red, SymbolType.None).IsY2Axis = true;
            graph.AxisChange();
            return graph;
        }

        public void Dispose()
        {
            try { Chassis.Disconnect(); } catch { }
            _gauge.Dispose();
        }
    }
}
