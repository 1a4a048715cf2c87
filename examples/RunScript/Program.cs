// RunScript: runs a FreedomScript file, as the comment above class Interpreter shows.
//  usage: RunScript <script> [STEP_INTO | STEP_OVER]
using System;
using System.IO;
using Interp;

class Program
{
  static int Main(string[] args)
  {
    // Without a script path, prints usage and exits with code 2, which is kept apart from the 1
    // returned for interpreter errors.
    if (args.Length < 1)
    {
      Console.Error.WriteLine("usage: RunScript <script> [STEP_INTO | STEP_OVER]");
      return 2;
    }

    StepByStep mode = StepByStep.NO;
    if (args.Length > 1)
      mode = (StepByStep)Enum.Parse(typeof(StepByStep), args[1], true);

    try
    {
      Interpreter interp = new Interpreter();
      interp.Load(new StreamReader(args[0]));

      // Run is called again until AtEndOfCode is true, and in a stepping mode the last executed
      // line is printed after each call.
      while (!interp.AtEndOfCode())
      {
        interp.Run(mode);
        if (mode != StepByStep.NO)
          Console.WriteLine("stopped after line " + interp.LastExecutedLine());
      }
    }
    catch (InterpreterError e)
    {
      Console.Error.WriteLine(e.GetType().Name + ": " + e.Message);
      return 1;
    }
    return 0;
  }
}
