/*
 * Base gauge selection tile. The view-model constructor copies the image, serial number, module
 * models and label into the controls and stores the chassis. Subclasses then relabel the sensor
 * fields. The SelectGauge command handler logs the choice and raises GaugeSelected with the stored
 * chassis.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarvoNia.Chassis;
using NLog;


namespace GarvoNia.PeldeLia
{
    public partial class SelectGaugeControl
    {
        private readonly Logger _log = LogManager.GetCurrentClassLogger();
        public delegate void SelectGaugeEvent(object sender, SelectGaugeEventArgs args);

        public event SelectGaugeEvent GaugeSelected;

        /// <summary>
        /// This constructor leaves AssociatedChassis null, and SelectGauge reads its Model, so the
        /// chassis must be set before a selection.
        /// </summary>
        public SelectGaugeControl()
        {
            InitializeComponent();
        }

        public SelectGaugeControl(GaugeSelectViewModel viewModel)
        {
            InitializeComponent();
            ConnectChassisImage.Source = viewModel.GaugeImage;
            ChassisSerialNumber.Content = viewModel.SerialNumber;
            UpperModuleModel.Content = viewModel.UpperModuleModel;
            LowerModuleModel.Content = viewModel.LowerModuleModel;
            AssociatedChassis = viewModel.GaugeId;
            GaugeTypeLabel.Content = viewModel.GaugeLabel;
        }

        public ChassisBase AssociatedChassis { get; set; }

        protected virtual void SelectGauge(object sender, ExecutedRoutedEventArgs e)
        {
            _log.Debug("User selected gauge " + AssociatedChassis.Model);
            // The null-conditional skips raising the event when no handler is subscribed.
            GaugeSelected?.Invoke(this, new SelectGaugeEventArgs(AssociatedChassis));
        }
    }
}
