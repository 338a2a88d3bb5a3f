using System; using System.Linq; using System.Collections.Generic; using Xunit; using ComplianceInterfaces; using CommonComms;
namespace Compliance.Tests { public class Dbg8 { [Fact] public void D() {
  var pump = "\"15\": \"20 9001 2C01 5802 F401 C800 6400 000000000000 50554D50303030303031\", \"30\": \"7D00 5000\",";
  for (int k = 0; k < 6; k++) {
  var dev = new SST4.Device{DeviceModel=k%2==0?3:2};
  var msgs = new List<ICommsMessage>{ new Snapshot0(), new SensorSnapshot{SensorPair=0}, new SensorSnapshot{SensorPair=1}}; msgs.AddRange(dev.DeviceSetupMessages);
  var answered = new List<string>(); foreach (var m in msgs) m.MessageResponse += x => answered.Add(x.GetType().Name);
  var err = (string)typeof(SSTTests).GetMethod("Tap", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static).Invoke(null, new object[]{ typeof(SSTTests).GetMethod("Load", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static).Invoke(null, new object[]{"sst4", pump, ""}), msgs.ToArray()});
  Console.WriteLine("RUN " + k + " model " + dev.DeviceModel + " err=" + err + " answered=" + string.Join(",", answered));
  }
  Assert.True(false);
}}}
