/*
 * Tests the script interpreter end to end with xunit. Each test passes script text to Load, which
 * parses it, and to Run, which executes it with no stepping. It then checks global variables
 * written as "TYPE:content", captured console output, or the text of the thrown exception. Twice
 * and Peek are host-side subroutines registered on an Interpreter, and Stops steps a loaded script
 * one pause at a time. Console.Out and CurrentCulture are changed only inside try blocks whose
 * finally puts them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Interp;
using Xunit;

// print writes to Console, so the tests that read it swap Console.Out; xunit
// runs the tests of one class one after another, so they all stay in this one.
public class InterpreterTests
{
  /// <summary>
  /// Host subroutine that returns its one argument doubled as an INT; int.Parse throws on content
  /// that is not a whole number.
  /// </summary>
  class Twice : Subroutine
  {
    /// <summary>
    /// The load-time argument count check uses this count; HostSubroutinesAndTheDemoLimit expects
    /// twice(1, 2) to fail while loading.
    /// </summary>
    public Twice() { num_parameters = 1; }

    public override Value Execute(Value[] args, VarCollection vars)
    {
      return new Value(Types.INT, (int.Parse(args[0].content) * 2).ToString());
    }
  }

  // peek(name) notes the variable as the host sees it, then sets it to 7
  class Peek : Subroutine
  {
    /// <summary>
    /// Holds one "name=content shadowed" entry per call, in call order, for HostVariables to
    /// compare.
    /// </summary>
    public List<string> seen = new List<string>();

    public Peek() { num_parameters = 1; }

    public override Value Execute(Value[] args, VarCollection vars)
    {
      string name = args[0].content;
      // The entry is recorded before SetVar, so it holds the value before it is overwritten with
      // 7.
      seen.Add(name + "=" + vars.GetVar(name).content + " " + vars.IsShadowed(name));
      vars.SetVar(name, new Value(Types.INT, "7"));
      return Value.MakeEmptyString();
    }
  }

  /// <summary>
  /// Creating the interpreter only when none is passed lets a test register host subroutines first
  /// and reuse that interpreter.
  /// </summary>
  static Interpreter Load(string script, Interpreter interp = null)
  {
    interp = interp ?? new Interpreter();
    interp.Load(new StringReader(script));
    return interp;
  }

  /// <summary>
  /// StepByStep.NO runs the whole script in one call.
  /// </summary>
  static Interpreter Run(string script, Interpreter interp = null)
  {
    interp = Load(script, interp);
    interp.Run(StepByStep.NO);
    return interp;
  }

  /// <summary>
  /// Captures whatever print writes while the script runs.
  /// </summary>
  static string Output(string script)
  {
    TextWriter console = Console.Out;
    StringWriter output = new StringWriter();
    Console.SetOut(output);
    try
    {
      Run(script);
    }
    finally
    {
      Console.SetOut(console);
    }
    // Normalising CRLF lets expected strings written with \n also match where the newline is \r\n.
    return output.ToString().Replace("\r\n", "\n");
  }

  // each variable as "TYPE:content"
  static string[] Globals(Interpreter interp, params string[] names)
  {
    // Reads the global twice, once for its type and once for its content.
    return Array.ConvertAll(names, name =>
      interp.vars.GetGlobalVar(name).type + ":" + interp.vars.GetGlobalVar(name).content);
  }

  /// <summary>
  /// Every Run in a stepping mode stops after one step, so the loop records one line per step until
  /// the script ends.
  /// </summary>
  static List<int> Stops(string script, StepByStep mode)
  {
    Interpreter interp = Load(script);
    List<int> stops = new List<int>();
    while (!interp.AtEndOfCode())
    {
      interp.Run(mode);
      stops.Add(interp.LastExecutedLine());
    }
    return stops;
  }

  [Fact]
  public void Expressions()
  {
    // 7 div 2 gives INT 3 while 7 / 2 gives DOUBLE 3.5, and -(2 + 3) * 2 - 1 = -11; the apostrophe
    // starts a comment.
    Interpreter interp = Run(
      "a = 7 div 2 ' a comment\n" +
      "b = 7 mod 3\n" +
      "c = 2 ^ 3\n" +
      "d = 7 / 2\n" +
      "e = -(2 + 3) * 2 - 1\n" +
      "f = \"ab\" & 1\n" +
      "g = \"abc\" < \"abd\"\n" +
      "h = 1 and not 0 or 0\n" +
      "i = 1 + 2.5\n" +
      "j = 2 >= 3\n");
    Assert.Equal(new[] { "INT:3", "INT:1", "DOUBLE:8", "DOUBLE:3.5", "INT:-11", "STRING:ab1",
                         "DOUBLE:1", "INT:1", "DOUBLE:3.5", "INT:0" },
                 Globals(interp, "a", "b", "c", "d", "e", "f", "g", "h", "i", "j"));

    // numbers read and write the same under a host culture with a decimal comma
    CultureInfo culture = CultureInfo.CurrentCulture;
    // sv-SE uses a decimal comma, yet the expected values below still use a dot.
    CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
    try
    {
      interp = Run("a = 3.5 + 1\nb = (1 - 3) * 1.5\nc = not 0.5\nd = -0.5 and 1\n");
    }
    finally
    {
      CultureInfo.CurrentCulture = culture;
    }
    Assert.Equal(new[] { "DOUBLE:4.5", "DOUBLE:-3", "DOUBLE:", "DOUBLE:1" },
                 Globals(interp, "a", "b", "c", "d"));
  }

  [Fact]
  public void ControlFlow()
  {
    // x is 0 and so false, which gives a = 2. The while loop leaves x at 3. i ends at 5, one past
    // the limit, after sum reaches 1+2+3+4 = 10. The 5-to-1 loop never runs its body, so sum stays
    // 10.
    Interpreter interp = Run(
      "x = 0\n" +
      "if x then\n  a = 1\nelse\n  a = 2\nendif\n" +
      "if x = 0 then\n  b = 1\nendif\n" +
      "while x < 3 do\n  x = x + 1\nendwhile\n" +
      "sum = 0\n" +
      "for i = 1 to 4 do\n  sum = sum + i\nendfor\n" +
      "for j = 5 to 1 do\n  sum = 0\nendfor\n");
    Assert.Equal(new[] { "INT:2", "INT:1", "INT:3", "INT:10", "INT:5" },
                 Globals(interp, "a", "b", "x", "sum", "i"));
  }

  [Fact]
  public void ScriptSubroutines()
  {
    // double is called before its sub is defined. a = 7 means 6 + nothing() + 1, so a sub with no
    // return adds 0. The final nothing() sets the global called back to 1.
    Interpreter interp = Run(
      "a = double(3) + 1\n" +
      "sub double(n)\n  local t\n  t = n * 2\n  return t + nothing()\nendsub\n" +
      "sub nothing()\n  called = 1\nendsub\n" +
      "sub fib(n)\n  if n < 2 then\n    return n\n  endif\n  return fib(n - 1) + fib(n - 2)\nendsub\n" +
      "sub minus(a, b)\n  return a - b\nendsub\n" +
      "b = fib(10)\n" +
      "c = minus(10, 3)\n" +
      "called = 0\n" +
      "nothing()\n");
    Assert.Equal(new[] { "INT:7", "INT:55", "INT:7", "INT:1" },
                 Globals(interp, "a", "b", "c", "called"));
    // The local t and the parameter n must not remain as globals after the calls.
    Assert.False(interp.vars.HasGlobalVar("t"));
    Assert.False(interp.vars.HasGlobalVar("n"));
  }

  [Fact]
  public void BuiltInSubroutines()
  {
    // substr("hello", 1, 3) is "ell", so positions start at 0. len gives 5, & joins it into
    // "5ell", and each print ends its line.
    Assert.Equal("hi\n5ell\n", Output(
      "print(\"hi\")\n" +
      "a = substr(\"hello\", 1, 3)\n" +
      "print(len(\"hello\") & a)\n"));
  }

  [Theory]
  [InlineData("x = 1\nif x then\n  x = 2\nendwhile\n",
              "expected \"endif\" to close the if statement at line 2, column 1\n(but got \"endwhile\" instead at line 4, column 1)")]
  [InlineData("while 1 do\n  x = 1\nendfor\n",
              "expected \"endwhile\" to close the while statement at line 1, column 1\n(but got \"endfor\" instead at line 3, column 1)")]
  [InlineData("for i = 1 to 2 do\nendsub\n",
              "expected \"endfor\" to close the for statement at line 1, column 1\n(but got \"endsub\" instead at line 2, column 1)")]
  [InlineData("sub f()\n  x = 1\nendif\n",
              "expected \"endsub\" to close the SUB statement at line 1, column 1\n(but got \"endif\" instead at line 3, column 1)")]
  [InlineData("x = 1\nif x > 0 then\n  x = 2\n",
              "expected \"endif\" to close the if statement at line 2, column 1\n(but got \"End Of File\" instead at line 4, column 1)")]
  [InlineData("x = len(\"a\", \"b\")\n",
              "called subroutine len with 2 parameters on line 1, column 5 (but this subroutine needs 1 parameters)")]
  [InlineData("f(1, 2)\nsub f(a)\nendsub\n",
              "called subroutine f with 2 parameters on line 1, column 1 (but this subroutine needs 1 parameters and it was defined on line 2, column 1)")]
  [InlineData("x = nosuch(1)\n",
              "subroutine nosuch with 1 parameters called on line 1, column 5 is not defined")]
  [InlineData("sub f()\nendsub\nsub f()\nendsub\n",
              "subroutine f was defined on line 1, column 1 (but is redefined on line 3, column 1)")]
  [InlineData("x = 1\nreturn x\n", "can not use RETURN outside of a SUBroutine (line 2, column 1)")]
  [InlineData("local x\n", "can not use LOCAL outside of a SUBroutine (line 1, column 1)")]
  [InlineData("sub f()\n  sub g()\n  endsub\nendsub\n",
              "can not define a SUB inside another SUB (current SUB was started on line 1, column 1)")]
  [InlineData("x = \"ab\ncd\"\n", "newline inside a string on line 1, column 8")]
  [InlineData("x = \"ab", "end of file inside a string on line 1, column 8")]
  [InlineData("x = 1\nprint x\n", "missing \"(\" on line 2, column 7 ?")]
  [InlineData("x = len + 1\n", "missing \"(\" on line 1, column 9 ?")]
  [InlineData("x = 1\nprint(x))\n", "extra \")\" on line 2, column 9")]
  [InlineData("x = 1\ny 2\n", "unknown statement at line 2, column 1 (maybe missing \"(\" ?)")]
  [InlineData("print(1 2)\n", "expected comma or \")\" at line 1, column 9 (maybe missing \"(\" ?)")]
  [InlineData("x = (1 + 2\ny = 1\n", "expected \")\", but got \"y\" on line 2, column 1")]
  [InlineData("for 1 = 1 to 2 do\nendfor\n", "expected a FOR loop variable at line 1, column 5")]
  public void SyntaxErrorsAtLoad(string script, string message)
  {
    // Every one of these errors must surface during Load, before any statement runs.
    SyntaxError e = Assert.Throws<SyntaxError>(() => Load(script));
    Assert.Equal(message, e.Message);
  }

  [Theory]
  [InlineData("x = y\n", "undefined variable y (at line 1, column 5)")]
  [InlineData("sub f()\n  return y\nendsub\nx = f()\n", "undefined variable y (at line 2, column 10)")]
  [InlineData("x = 1 / 0\n", "division by zero at line 1, column 9")]
  [InlineData("x = 0 / 0\n", "division by zero at line 1, column 9")]
  [InlineData("x = 1 div 0\n", "division by zero at line 1, column 11")]
  [InlineData("x = 5 mod 0\n", "division by zero at line 1, column 11")]
  [InlineData("x = substr(\"abc\", \"q\", 1)\n", "runtime error in SUB substr on line 1, column 5\ninvalid position value q")]
  [InlineData("x = substr(\"abc\", 1, 1.5)\n", "runtime error in SUB substr on line 1, column 5\ninvalid length value 1.5")]
  [InlineData("x = substr(\"abc\", 2, 5)\n", "runtime error in SUB substr on line 1, column 5\nposition and/or length are out of range")]
  [InlineData("x = 1\nerror()\n", "runtime error in SUB error on line 2, column 1\nthis is a script generated error")]
  public void RuntimeErrorsAtRun(string script, string message)
  {
    Interpreter interp = Load(script);
    RuntimeError e = Assert.Throws<RuntimeError>(() => interp.Run(StepByStep.NO));
    Assert.Equal(message, e.Message);
  }

  /// <summary>
  /// The trailing numbers are the script line numbers that Stops reports.
  /// </summary>
  const string Calls =
    "sub g(n)\n" +        // 1
    "  return n * 2\n" +  // 2
    "endsub\n" +          // 3
    "sub f(n)\n" +        // 4
    "  x = g(n)\n" +      // 5
    "  return g(x)\n" +   // 6
    "endsub\n" +          // 7
    "y = f(1)\n" +        // 8
    "z = f(y)\n";         // 9

  [Fact]
  public void StepIntoStopsInsideSubsAndStepOverRunsCallsThrough()
  {
    Assert.Equal(new List<int> { 4, 1, 5, 1, 8, 4, 1, 5, 1, 9 }, Stops(Calls, StepByStep.STEP_INTO));
    Assert.Equal(new List<int> { 8, 9 }, Stops(Calls, StepByStep.STEP_OVER));
  }

  [Fact]
  public void HostSubroutinesAndTheDemoLimit()
  {
    Interpreter interp = new Interpreter();
    interp.RegisterSubroutine("Twice", new Twice());
    interp.RegisterSubroutine("peek", new Peek());
    // Two host subroutines are accepted and a third registration throws RuntimeError, the limit
    // the test name refers to.
    Assert.Throws<RuntimeError>(() => interp.RegisterSubroutine("third", new Twice()));

    // Both TWICE and twice reach "Twice", so names ignore case: 6 + 2 = 8. A bare twice(a)
    // discards its result and leaves a at 8.
    Run("a = TWICE(3) + twice(1)\ntwice(a)\n", interp);
    Assert.Equal(new[] { "INT:8" }, Globals(interp, "a"));

    // Host subroutines get the same argument count check at load as script ones, based on
    // num_parameters.
    SyntaxError e = Assert.Throws<SyntaxError>(() => Load("b = twice(1, 2)\n", interp));
    Assert.Equal("called subroutine twice with 2 parameters on line 1, column 5 (but this subroutine needs 1 parameters)", e.Message);
  }

  [Fact]
  public void HostVariables()
  {
    Peek peek = new Peek();
    Interpreter interp = new Interpreter();
    interp.RegisterSubroutine("peek", peek);
    // The host sets "X" and the script reads "x"; the HasGlobalVar check below shows the lookup
    // ignores case.
    interp.vars.SetGlobalVar("X", new Value(Types.INT, "1"));
    interp.vars.SetGlobalVar("hp", new Value(Types.INT, "10"));
    Assert.True(interp.vars.HasGlobalVar("x"));

    // Inside s(5), peek sees the parameter x = 5 shadowing the global and sets it to 7, so inner =
    // 7 while the global stays 1. The top-level peek then sees 1, unshadowed, and sets the global
    // to 7.
    Run("sub s(x)\n  local only\n  only = 2\n  peek(\"x\")\n  peek(\"only\")\n  inner = x\nendsub\n" +
        "s(5)\nouter = x\nhp = hp - 1\npeek(\"x\")\n", interp);

    Assert.Equal(new List<string> { "x=5 True", "only=2 False", "x=1 False" }, peek.seen);
    Assert.Equal(new[] { "INT:7", "INT:1", "INT:9", "INT:7" },
                 Globals(interp, "inner", "outer", "hp", "x"));
    Assert.False(interp.vars.HasGlobalVar("only"));
  }

  [Fact]
  public void ResultTypesAndPrecedence()
  {
    // 2 + 3 * 2 ^ 2 = 14 as a DOUBLE because ^ yields DOUBLE. -2 ^ 2 = 4, so unary minus binds
    // first, and 2 ^ 3 ^ 2 = 512 groups from the right. 10 - 4 - 3 = 3 groups from the left. "and"
    // binds tighter than "or", and not 1 = 2 negates (1 = 2).
    Interpreter interp = Run(
      "a = 6 / 3\n" +
      "b = 1.5 * 2\n" +
      "c = \"2\" + 3\n" +
      "d = 2 + 3 * 2 ^ 2\n" +
      "e = -2 ^ 2\n" +
      "f = 2 ^ 3 ^ 2\n" +
      "g = 10 - 4 - 3\n" +
      "h = 1 or 0 and 0\n" +
      "i = not 1 = 2\n" +
      "j = -(-3)\n");
    Assert.Equal(new[] { "DOUBLE:2", "DOUBLE:3", "DOUBLE:5", "DOUBLE:14", "DOUBLE:4",
                         "DOUBLE:512", "INT:3", "INT:1", "INT:1", "INT:3" },
                 Globals(interp, "a", "b", "c", "d", "e", "f", "g", "h", "i", "j"));
  }

  [Fact]
  public void ComparisonsAndTruth()
  {
    // Two strings compare as text, so "10" < "9" is 1, while a string against a number compares
    // numerically. Comparisons give DOUBLE, not on a string gives STRING, and "0" counts as true
    // in an if.
    Interpreter interp = Run(
      "a = \"10\" < \"9\"\n" +
      "b = \"10\" < 9\n" +
      "c = 3 = 3.0\n" +
      "d = \"x\" = \"x\"\n" +
      "e = not \"\"\n" +
      "f = not \"0\"\n" +
      "g = not 0.0\n" +
      "if \"0\" then\n  h = 1\nendif\n");
    Assert.Equal(new[] { "DOUBLE:1", "DOUBLE:0", "DOUBLE:1", "DOUBLE:1", "STRING:1",
                         "STRING:", "DOUBLE:1", "INT:1" },
                 Globals(interp, "a", "b", "c", "d", "e", "f", "g", "h"));
  }
}
