using System.IO;
using Interp;
using Xunit;

public class InterpreterTests
{
  static Interpreter Load(string script)
  {
    Interpreter interp = new Interpreter();
    interp.Load(new StringReader(script));
    return interp;
  }

  static Value Global(Interpreter interp, string name)
  {
    return interp.vars.GetGlobalVar(name);
  }

  [Fact]
  public void Expressions()
  {
    Interpreter interp = Load("x = 1 + 2 * 3\ny = 7 div 2\n");
    interp.Run(StepByStep.NO);
    Assert.Equal("7", Global(interp, "x").content);
    Assert.Equal("3", Global(interp, "y").content);
  }
}
