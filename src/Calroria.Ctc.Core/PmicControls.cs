using System.IO;
namespace Calroria.Ctc.Core;
/// <summary>Published PMIC control values.</summary>
/// <param name="AdcControl">Register 0x30 ADCEN with selection field.</param>
/// <param name="RegulatorControl">Register 0x32 regulator enable in bit 7.</param>
public record PmicState(byte AdcControl,byte RegulatorControl)
{
 /// <summary>Selected 0x31 sample when present.</summary>
 public byte? AdcSample{get;init;}
 /// <summary>Indicates bit 7 of register 0x30.</summary>
 public bool AdcEnabled=>(AdcControl&0x80)!=0;
 /// <summary>Selection field in bits 3 to 6 of register 0x30.</summary>
 public byte Selection=>(byte)((AdcControl&0b1111_000)>>3);
 /// <summary>Indicates the enable bit only; undervoltage or fault bits can still suppress outputs.</summary>
 public bool OutputsEnabled=>(RegulatorControl&0x80)!=0;
 /// <summary>Returns a display summary without inferring vendor mode names.</summary>
 public string Summary=>$"ADC {(AdcEnabled?"enabled":"disabled")} · R30={AdcControl:X2} | PMIC outputs {(OutputsEnabled?"enabled":"disabled")} · R32={RegulatorControl:X2}";
}
/// <summary>Result returned after applying ADC control and reading the addressed sample and current bytes.</summary>
public record PmicAdcUpdate(byte AdcControl,byte? AdcSample,IReadOnlyList<byte> Currents,DateTimeOffset CapturedAt)
{
 /// <summary>Indicates enable state in bit 7 of register 0x30.</summary>
 public bool AdcEnabled=>(AdcControl&0x80)!=0;
 /// <summary>Input selection in bits 3 to 6 of register 0x30.</summary>
 public byte Selection=>(byte)((AdcControl&0b1111_000)>>3);
}
/// <summary>PMIC control operations that verify each write by reading it back.</summary>
public sealed class PmicControls(II2cController controller)
{
 private static byte Read(II2cSequence bus,byte address,byte register,CancellationToken token)
 {
  // Single-byte register read with a repeated start. Anything but exactly one byte is rejected.
  var r=bus.Transfer(new(address,stackalloc[]{register},1,true),token);if(r.Length!=1)throw new InvalidDataException("Short PMIC control read.");return r[0];
 }
 /// <summary>
 /// Reads ADC control 0x30, then regulator control 0x32.
 /// </summary>
 private static PmicState State(II2cSequence bus,byte address,CancellationToken token)=>new(Read(bus,address,0x30,token),Read(bus,address,0x32,token));
 /// <summary>Reads ADC control and regulator control bytes.</summary>
 public Task<PmicState> ReadStateAsync(byte address,CancellationToken token)=>controller.RunSequenceAsync((bus,ct)=>State(bus,address,ct),token);
 /// <summary>Writes only register 0x30 enable and selection bits, then returns the latched value with sample and current bytes.</summary>
 public Task<PmicAdcUpdate> ApplyAdcAsync(byte address,bool enabled,byte selection,CancellationToken token)
 {
  // Accepts selections 0 to 3 and 5 to 9; 4 and anything above 9 are rejected.
  if(selection is>3 and not (>=5 and <=9))throw new ArgumentOutOfRangeException(nameof(selection),"Select a supported PMIC voltage input.");
  return controller.RunSequenceAsync((bus,ct)=>{
   // Keeps bits 0 to 2 of the current value, sets bit 7 from enabled and puts the selection in
   // bits 3 to 6. For example, 0x05 with selection 6 enabled gives 0xB5.
   var value=(byte)((Read(bus,address,0x30,ct)&0b111)|(enabled?0x80:0)|selection<<3);
   bus.Transfer(new(address,stackalloc byte[]{0x30,value},0,false),ct);
   // The readback must equal the whole computed byte; any difference means the write did not
   // latch.
   var actual=Read(bus,address,0x30,ct);
   if(actual!=value)throw new InvalidOperationException("ADC setting did not latch. Check PMIC write protection.");
   // When the ADC is disabled, the sample stays null and the current list stays empty.
   byte? sample=null;var currents=new List<byte>();
   if(enabled)
   {
    // Waits 15 ms before sampling. Cancellation ends the wait early and throws.
    if(ct.WaitHandle.WaitOne(15))ct.ThrowIfCancellationRequested();
    sample=Read(bus,address,0x31,ct);
    // Reads the four current registers 0x0C to 0x0F in order.
    for(byte r=0x0C;r<=0x0F;r++)currents.Add(Read(bus,address,r,ct));
   }
   return new PmicAdcUpdate(actual,sample,currents,DateTimeOffset.Now);
  },token);
 }
 /// <summary>Sets the enable bit of register 0x32 when regulators are currently disabled.</summary>
 public Task<PmicState> EnableOutputsAsync(byte address,CancellationToken token)
 {
  return controller.RunSequenceAsync((bus,ct)=>
  {
   // When bit 7 is already set, no write happens and only the state is read back.
   var current=Read(bus,address,0x32,ct);
   if((current&0x80)==0)
   {
    // Cancellation is honoured only before the write starts.
    ct.ThrowIfCancellationRequested();
    // Keeps bits 3 and 4 and sets bits 5 and 7; for example, 0x18 becomes 0xB8. The write uses no
    // token, so a started write is never abandoned midway.
    try{bus.Transfer(new(address,stackalloc byte[]{0x32,(byte)((current&0b11000)|0xA0)},0,false),CancellationToken.None);}
    finally{Thread.Sleep(1000);}
    ct.ThrowIfCancellationRequested();
   }
   var result=State(bus,address,ct);
   // Success is judged only by bit 7 on the fresh read.
   if(!result.OutputsEnabled)throw new InvalidOperationException("PMIC ON did not latch. Check PMIC power, write protection and fault registers.");
   return result;
  },token);
 }
}
/// <summary>One PMIC voltage-monitor sample with its current reading.</summary>
/// <param name="Rail">Hardware rail name.</param>
/// <param name="Selection">Register 0x30 selection value.</param>
/// <param name="VoltageRaw">Register 0x31 sample byte: 00 for no valid sample, FF saturated. Null means not sampled.</param>
/// <param name="MillivoltsPerStep">Voltage scale per raw step.</param>
/// <param name="CurrentRaw">Current register byte: FF saturated. Null means unavailable.</param>
/// <param name="OutputsEnabled">Register 0x32 bit 7, or null when it could not be read.</param>
public record PmicMeasurement(string Rail,byte Selection,byte? VoltageRaw,int MillivoltsPerStep,byte? CurrentRaw=null,bool? OutputsEnabled=null)
{
 /// <summary>Requested register-31 sample: scaled value, saturation, no valid sample, or not sampled.</summary>
 public string Voltage=>VoltageRaw is {} raw?raw==0?Selection<4&&OutputsEnabled==false?"Outputs disabled":"No valid sample (00)":(raw==0xFF?"≥ ":"")+(raw*MillivoltsPerStep).ToString("N0")+" mV":"Not sampled";
 /// <summary>Current reading at 125 mA per step, or a dash when unavailable.</summary>
 public string Current=>CurrentRaw is not {} raw?"—":(raw==0xFF?"≥ ":"")+(raw*125).ToString("N0")+" mA";
 /// <summary>Register citation: register 0x31 and the current register 0x0C plus selection.</summary>
 public string Registers=>CurrentRaw is null?$"31 · select {Selection:X1}":$"31 / {0x0C+Selection:X2}";
}
