/*
 * Holds device status strings and builds a one-line readable summary from them; the static Cliente
 * flag hides firmware details in every instance's summary.
 */
using System;

namespace SyteRel {
    internal class Info {
        public string Root = "", Version = "", Hardware = "", Chip = "", Beldera = "", Gps = "";
        public string Sd = "", SdTotal = "", SdLibre = "", Legal = "";
        public string Instalada = "";
        public static bool Cliente = false;
        public string Resumen() {
            // An empty Sd or the value "no" both count as no card.
            string sd = (Sd == "no" || Sd == "") ? "sin SD" : "SD " + Sd + ", " + Gb(SdLibre) + " libres de " + Gb(SdTotal);
            return "chip " + Chip + (Cliente ? "" : " · firmware " + Version + " (" + Hardware + ")")
                 + (Instalada != "" ? " · Beldera PRO " + Instalada : "")
                 + " · " + sd + (Legal == "si" ? " · MODO LEGAL (solo GPS)" : "");
        }
        /// <summary>
        /// Reads the value as kilobytes, so "2097152" gives "2.0 GB"; unparsable text gives "?".
        /// </summary>
        static string Gb(string kb) { double v; return double.TryParse(kb, out v) ? (v / (1024.0 * 1024.0)).ToString("0.0") + " GB" : "?"; }
    }
}
