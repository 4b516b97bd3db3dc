/*
 * Window that lists a FirmwareInfo's TxInfos in a data grid.
 */
using System.Windows;

namespace BraviLin.Views {
    public partial class FirmwareInfoDialog : Window {
        BraviLin.Models.FirmwareInfo fwInfo;

        public FirmwareInfoDialog(BraviLin.Models.FirmwareInfo fwInfo) {
            InitializeComponent();
            this.fwInfo = fwInfo;
            // Runs after InitializeComponent, which creates firmwareDataGrid.
            firmwareDataGrid.ItemsSource = fwInfo.TxInfos;
        }
    }
}
