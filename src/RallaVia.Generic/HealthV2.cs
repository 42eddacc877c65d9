/*
 * Every 60 seconds after a client initializes, this emits health reports on the process's private
 * working set, its CPU use and the five processes using the most private memory. On Windows, the
 * first two come from performance counters for the current process's name. Elsewhere, or if those
 * counters can't be built, they yield bare objects. Values are formatted as text.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace RallaVia.Generic;

using static Health;

internal partial record HealthV2(): IComponent, ICounter
{
  static readonly List<string> ByteSuffix=new(){"B","KB","MB","GB","TB","PB","EB"};
  /// <summary>
  /// Built once per instance, so the platform check and counter creation run at construction.
  /// </summary>
  readonly ICounter counter=Build();

  public ICounter<object> PrivateMemorySizeTop5=>counter.PrivateMemorySizeTop5;
  public ICounter<object> CurrentPrivateWorkingSet=>counter.CurrentPrivateWorkingSet;
  public ICounter<object> CurrentCPU=>counter.CurrentCPU;

  static ICounter Build()
  {
    if(!OperatingSystem.IsWindows())
      return CounterBased.Default;
    return CounterWin64.Build();
  }
  public void Setup(IExpress app)
  {
    // Apps of any other type get no subscription and no reports.
    if(app.Type!=IExpress.Default)
      return;

    app.On<ClientInitializing>(TaskScheduler.Default,(_,e)=>
    {
      var context=app.Context(e);
      // Each tick emits three separate reports in a fixed order: working set, CPU, then the top
      // five.
      return context.Loop(TimeSpan.FromSeconds(60),async ()=>
      {
        context.Emit(new HealthReported(Report(CurrentPrivateWorkingSet)));
        context.Emit(new HealthReported(Report(CurrentCPU)));
        context.Emit(new HealthReported(Report(PrivateMemorySizeTop5)));
      });
    });
  }
}

internal partial record HealthV2
{
  record ProcessUsage(string Name, long Size)
  {
    /// <summary>
    /// If reading the name or size throws, the empty name and zero size stay. The process is
    /// disposed either way.
    /// </summary>
    public ProcessUsage(Process proc):
        this(string.Empty, 0)
    {
      try
      {
        Name=$"{proc.ProcessName}({proc.Id})";
        Size=proc.PrivateMemorySize64;
      }
      catch
      {}
      finally
      {
        proc.Dispose();
      }
    }
  }
  record CounterValue(string Name,Func<object> Next):ICounter<object>
  {
    public object Value=>Next();
  }
  record CounterEmpty(string Name):ICounter<object>
  {
    public object Value=>new object();
  }
  record CounterBased:ICounter
  {
    public static readonly CounterBased Default=new();
    public ICounter<object> CurrentPrivateWorkingSet {get;init;}=new CounterEmpty("Current/PrivateWorkingSet");
    public ICounter<object> CurrentCPU {get;init;}=new CounterEmpty("Current/CPU");
    /// <summary>
    /// Each read lists all processes again, sorts them by private memory and keys the five largest
    /// by name and id.
    /// </summary>
    public ICounter<object> PrivateMemorySizeTop5 {get;init;}=new CounterValue("Top5/PrivateMemorySize",()=>Process
      .GetProcesses()
      .Select(p=>new ProcessUsage(p))
      .OrderByDescending(p=>p.Size)
      .Take(5)
      .ToDictionary(p=>p.Name,p=>Byte(p.Size)));
  }
  [SupportedOSPlatform("windows")]record CounterWin64:CounterBased
  {
    public static ICounter Build(Process proc)
    {
      var workingSet=new PerformanceCounter("Process","Working Set - Private",proc.ProcessName);
      var cpu=new PerformanceCounter("Process","% Processor Time",proc.ProcessName);
      return new CounterWin64
      {
        CurrentPrivateWorkingSet=new CounterValue(Default.CurrentPrivateWorkingSet.Name,()=>Byte(workingSet.NextValue())),
        CurrentCPU=new CounterValue(Default.CurrentCPU.Name,()=>Percentage(cpu.NextValue())),
      };
    }
    public static ICounter Build()
    {
      try
      {
        // The process object is disposed here. The counters keep only its name.
        using var proc=Process.GetCurrentProcess();
        return Build(proc);
      }
      catch
      {}
      // Any failure while building falls back to the shared Default counters.
      return Default;
    }
  }
  // The value goes as JSON text: the log, which writes the report's text, is its only reader.
  static object Report<V>(ICounter<V> counter)=>new {counter.Name,value=JSON.Into(counter.Value)};
  static object Percentage(float value)=>$"{value:F1}";
  static object Byte(float value)
  {
    var i=0;
    // Divides by 1024 until the value is below 1024 or the suffixes run out, e.g. 1536 gives "1.5
    // KB".
    while(value>=1024&&i<ByteSuffix.Count-1)
    {
      value/=1024;
      ++i;
    }

    return $"{value:F1} {ByteSuffix[i]}";
  }
}
