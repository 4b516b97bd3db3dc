/*
 * Builds a list of per-transmitter version records from the "txVersion" object of a JSON document.
 * Each child property's name is parsed as the transmitter index, and its value supplies the
 * version strings.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace BraviLin.Models {
    public class FirmwareInfo {
        #region C# Auto-Property Prototypes
        public List<TxInfo> TxInfos { get; set; }
        #endregion

        public FirmwareInfo(JObject rawInfo) {
            TxInfos = new List<TxInfo>();
            // Entries are added to TxInfos in the order their properties appear under "txVersion".
            foreach(JProperty info in rawInfo["txVersion"].Children<JProperty>()) {
                TxInfo tx = new TxInfo();
                // The property name must be an integer string: "0" gives TxIndex 0, while a name
                // such as "a" makes int.Parse throw a FormatException.
                tx.TxIndex = int.Parse(info.Name);
                foreach (JProperty prop in info.Value.Children<JProperty>()) {
                    // Unrecognised keys are skipped. A missing key leaves that string null, and a
                    // repeated key keeps its last value.
                    switch (prop.Name) {
                        case "fwVersion":
                            tx.FirmwareVersion = prop.Value.ToString();
                            break;
                        case "hwVersion":
                            tx.HardwareVersion = prop.Value.ToString();
                            break;
                        case "compatibilityVersion":
                            tx.CompatabilityVersion = prop.Value.ToString();
                            break;
                    }
                }
                // TxInfo is a struct, so it is added only after every field has been set on the
                // local copy.
                TxInfos.Add(tx);
            }
        }

        #region Structs
        public struct TxInfo {
            #region C# Auto-Property Prototypes
            public int TxIndex { get; set; }
            public string FirmwareVersion { get; set; }
            public string HardwareVersion { get; set; }
            public string CompatabilityVersion { get; set; }
            #endregion
        };
        #endregion
    }
}
