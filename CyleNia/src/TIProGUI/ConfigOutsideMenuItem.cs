/*
 * A ToolStripMenuItem that carries a settable code string and two optional numeric bounds
 * alongside its normal menu behavior.
 */
using System.Windows.Forms;
using System.Speech.Synthesis;
using System.Speech.AudioFormat;	//  for the SpeechAudioFormatInfo class

using CyleNia.ZenbeLio;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.Properties;

namespace CyleNia.TIProGUI
{
  public class ConfigOutsideMenuItem : ToolStripMenuItem
  {

    public string  InternalCode            { get; set; }
    /// <summary>
    /// Nullable, so either bound can stay unset; nothing here checks that Min stays below Max.
    /// </summary>
    public double? Max                     { get; set; }
    public double? Min                     { get; set; }
  }
}
