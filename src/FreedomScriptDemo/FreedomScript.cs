using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Globalization;

namespace Interp
{
// 
// InterpreterError is the base class for any error upon which the interpreter can't just
//  safely recover.
//

public class InterpreterError : Exception  {
    public InterpreterError(string error) : base(error) {
    }
}
    
public class SyntaxError : InterpreterError {
    public SyntaxError(string error) : base(error) {
    }
}    
  
public class RuntimeError : InterpreterError {
    public RuntimeError(string error) : base(error) {
    }
}  

public class InternalError : InterpreterError {
    public InternalError(string error) : base(error) {
    }
}

//
// Token represents a lexical token in a FreedomScript program.
//   There are special kinds of tokens for "EOF" because NULL tokens were sometimes ambiguous
//

internal class Token {
    internal String content;
    internal String type;
    internal int line;             // first char is line 1
    internal int col;              // first char is col 1

    internal Token(String content, String type, int line, int col) {
        this.content = content;
        this.type = type;
        this.line = line;
        this.col = col;
    }

    internal static Token MakeEOFToken(int line, int col) {
        return new Token("End Of File", "EOF", line, col);
    }

    internal void DumpToken() {
        System.Console.WriteLine("token: {0}, type: {1}, pos: {2},{3}",
            content, type, line, col);
    }
}

//
// Tokenizer is a lexer that generates a stream of tokens. An attempt is made to track which
//  line & column each character is on...mixed success.
//

internal class Tokenizer {
    private TextReader instr;
    private int line;
    private int col;
    private bool eof;
    private Token LastToken;

    internal Tokenizer(TextReader instr) {
        this.instr = instr;
        line = 1;
        col = 0;
        eof = false;
        // The constructor reads the first token, so LastToken is never null afterwards.
        // GetLastToken returns the current token, and NextToken advances past it.
        NextToken();
    }

    private int NextChar() {
        int c = instr.Read();
        // col starts at 0 and is bumped before use, so a line's first character is column 1. It is
        // bumped at end of file too.
        col = col + 1;
        if (c == -1) {
            eof = true;
        }
        return c;
    }

    internal Token GetLastToken() {
        return LastToken;
    }

    internal void NextToken() {
        // ignore whitespace
        SkipSpace();

        //
        // get the next token
        //

        int c = NextChar();

        if (Char.IsLetter((char)c) || c == '_') {
            //
            // if we got a letter, treat it as an identifier and 
            //  read in any additional letters and make the token
            //

            StringBuilder buf = new StringBuilder();

            buf.Append((char) c);
            int begin = col;

            while (true) {
                // use Peek so that we leave the tokenizer in the correct spot
                c = instr.Peek();
                // Peek returns -1 at the end, which stops this loop the same way.
                if (!(Char.IsLetterOrDigit((char)c)) && c != '_') {
                    break;
                }
                // now we use NextChar() because we know we want the char
                c = NextChar();
                buf.Append((char) c);
            }

            // id's are not case sensitive, so normalize to all lower case
            LastToken = new Token(buf.ToString().ToLower(), "id", line, begin);
        }
        else if (Char.IsDigit((char)c)) {
            StringBuilder buf = new StringBuilder();
            buf.Append((char) c);
            int begin = col;

            // read at least this group of digits
            buf.Append(ReadDigits());

            //
            // if there's a decimal point, read the digits following it
            //

            c = instr.Peek();

            if (c == '.') {
                // consume the dot
                NextChar();
                buf.Append((char) c);

                // we are now in a double value, so we need to read the rest of the digits

                buf.Append(ReadDigits());

                LastToken = new Token(buf.ToString(), "double", line, begin);
            }
            else {
                LastToken = new Token(buf.ToString(), "int", line, begin);
            }
        }
        else if (c == '<' || c == '>') {
            int peeked = instr.Peek();

            // handle the two character operators
            if (peeked == '=' || peeked == '>') {
                NextChar();
                LastToken = new Token("" + ((char) c) + ((char) peeked), "op", line, col);
            }
            else {
                LastToken = new Token("" + ((char) c), "char", line, col);
            }
        }
        else if (c == '\'') {
           // read to the end of the line and discard it, it's a comment
           while (c != '\n' && c != -1) {
               // This loop consumes the newline itself, so SkipSpace never sees it and the line
               // count is bumped below. Consecutive comment lines recurse once each.
               c = NextChar();
           }
           line = line + 1;
           col = 0;
           // now get the next token after this comment
           NextToken();
        }
        else if (c == '\"') {
            // read a string, make a token for it
            StringBuilder buf = new StringBuilder();

            // read the first character after the quotation mark
            c = NextChar();
            while (c != '\"') {
                // we can't put a string across two lines
                if (c == '\n') {
                    throw new SyntaxError("newline inside a string on line " +
                        line + ", column " + col);
                }
                else if (c == -1) {
                    throw new SyntaxError("end of file inside a string on line " +
                        line + ", column " + col);
                }
                // translate the escape chars..
                else if (c == '\\') {
                    c = NextChar();

                    switch (c) {
                        case 'b' : buf.Append('\b'); break;
                        case 'n' : buf.Append('\n'); break;
                        // Any other escaped character is kept as is, so \" gives a quote and \\
                        // gives a backslash.
                        default:
                            buf.Append((char) c);
                            break;
                    }
                }
                else {
                    buf.Append((char) c);
                }
                
                c = NextChar();
            }

            // At this point col is the column of the closing quote.
            LastToken = new Token(buf.ToString(), "string", line, col);
        }
        else if (c == -1) {
            LastToken = Token.MakeEOFToken(line, col);
        }
        else {
            LastToken = new Token("" + ((char) c), "char", line, col);
        }

        // Skipping trailing space sets eof as soon as only whitespace is left. So AtEOF turns true
        // right after the last real token is read, before the EOF token is produced.
        SkipSpace();
    }

    private String ReadDigits() {
        StringBuilder buf = new StringBuilder();
        int c = instr.Peek();
        while (Char.IsDigit((char)c)) {
            // we meant to consume this character
            NextChar();

            buf.Append((char) c);

            c = instr.Peek();
        }
        return buf.ToString();
    }

    // skip whitespace, keeping track of line and column
    private void SkipSpace() {
        while (true) {
            // use Peek so that we leave the tokenizer in the correct spot
            int c = instr.Peek();
            
            // Peek reports the end without consuming anything, so eof is set here rather than
            // through NextChar.
            if (c == -1) {
                eof = true;
                return;
            }
            else if (!Char.IsWhiteSpace((char) c)) {
                return;
            }
            else {
                // we wanted to keep reading the character, update line/col info as we go
                c = NextChar();
                if (c == '\n') {
                    line = line + 1;
                    col = 0;
                }
            }
        }
    }

    internal bool AtEOF() {
        return eof;
    }
}

//
// Value is a type and a value in a string for FreedomScript.
//

public class Value {
    public Types type;
    public String content;

    public Value() {
        type = Types.STRING;
        content = "";
    }

    public Value(Types type, String content) {
        this.type = type;
        this.content = content;
    }

    public Value(Value other) {
        this.type = other.type;
        this.content = (String) other.content.Clone();
    }

    public static Value MakeZero() {
        return new Value(Types.INT, "0");
    }

    public static Value MakeEmptyString() {
        return new Value(Types.STRING, "");
    }
}

//
//  VarCollection supports FreedomScript global and local variables.
//

public class VarCollection {
    private Hashtable globals;
    private Stack locals;
    private Interpreter interp;

    public VarCollection(Interpreter interp) {
        globals = new Hashtable();
        locals = new Stack();
        this.interp = interp;
    }

    //
    //  NewFrame starts a new scope - calls to SetVar & GetVar while this frame
    //  is in effect will check this frame for the variable first. I was at first
    //  unsure whether FreedomScript should have scoping like this, but thought it
    //  was a good idea; it reduces accidental errors in functions where they change
    //  global variables when they're not supposed to.
    //

    internal void NewFrame() {
        locals.Push(new Hashtable());
    }

    //
    //  RemoveFrame removes the current scope for local variables (see NewFrame();
    //   this rule applies here too).
    //

    internal void RemoveFrame() {
        locals.Pop();
    }

    //
    //  MakeLocalVar creates a new local variable in the current frame
    //  It is an error to make one outside of a SUB
    //

    internal void MakeLocalVar(String var) {
        var = var.ToLower();

        // Declaring a local again resets it to an empty string in the top frame.
        if (locals.Count == 0) {
            throw new RuntimeError("can't make a local variable outside of a SUB (in the statement starting at line " +
                interp.last_line + ", column " + interp.last_col + ")");
        }

        ((Hashtable) locals.Peek())[var] = new Value();
    }

    //
    //  SetVar sets a variable; a local variable of the current frame is
    //   preferred over a global one
    //

    public void SetVar(String var, Value val) {
        var = var.ToLower();

        // Only the top frame is searched, so a caller's locals are invisible to a callee, whose
        // lookups fall through to the globals.
        Hashtable frame = locals.Count > 0 ? (Hashtable) locals.Peek() : null;

        //
        // if we're in a function and the variable is local, set the local one,
        //  otherwise set the global variable
        //

        if (locals.Count > 0 && frame.ContainsKey(var)) {
            frame[var] = val;
        }
        else {
            // Assigning a name that is not local in the top frame creates or overwrites a global,
            // even inside a SUB.
            globals[var] = val;
        }
    }

    //
    //  GetVar returns the value of a variable; a local variable of the current
    //   frame is preferred over a global one
    //

    public Value GetVar(String var) {
        var = var.ToLower();

        //
        // similar semantics to SetVar; search the local scope
        //   before the global scope, whichever we found first is
        //   the one returned
        //

        Hashtable frame = locals.Count > 0 ? (Hashtable) locals.Peek() : null;

        if (locals.Count > 0 && frame.ContainsKey(var)) {
            return (Value) frame[var];
        }
        else if (globals.ContainsKey(var)) {
            return (Value) globals[var];
        }
        throw new RuntimeError("undefined variable " + var + " (at line " + 
            interp.last_line + 
            ", column " + interp.last_col + ")");
    }

    //
    // IsShadowed() returns true if the given variable name is shadowed by a local
    //  variable.
    //

    public bool IsShadowed(String var) {
        var = var.ToLower();

        if (locals.Count == 0) {
            return false;
        }
        else {
            // This is true only when the name exists both globally and in the top frame.
            return globals.ContainsKey(var) && ((Hashtable) locals.Peek()).ContainsKey(var);
        }
    }
    
    //
    // HasGlobalVar returns true if variable is in the global table
    //

    public bool HasGlobalVar(String var) {
        var = var.ToLower();

        return globals.ContainsKey(var);           
    }

    public void SetGlobalVar(String var, Value v) {
        var = var.ToLower();
 
        globals[var] = v;
    }

    public Value GetGlobalVar(String var) {
        var = var.ToLower();

        // A missing name gives null here, unlike GetVar, which throws.
        return (Value) globals[var];
    }
}

//
// Opcode is a compiler IR instruction
//

internal class Opcode {
    internal Opcodes code;
    internal String arg;
    internal int line;  // line that corresponds to this instruction
    internal int col;   // col that corresponds to this instruction

    internal Opcode(Opcodes code, int line, int col) {
        this.code = code;
        this.arg = null;
        this.line = line;
        this.col = col;
    }

    internal Opcode(Opcodes code, String arg, int line, int col) {
        this.code = code;
        this.arg = arg;
        this.line = line;
        this.col = col;
    }

    public override String ToString() {
        switch (code) {
            case Opcodes.NEW_FRAME: return "new-frame";
            case Opcodes.RET: return "ret";
            case Opcodes.OP: return "op " + arg;
            case Opcodes.PUSH_VAR: return "push-var " + arg;
            case Opcodes.PUSH_INT: return "push-int " + arg;
            case Opcodes.PUSH_DOUBLE: return "push-double " + arg;
            case Opcodes.PUSH_STRING: return "push-string " + arg;
            case Opcodes.POP_BIND: return "pop-bind " + arg;
            case Opcodes.LOCAL: return "local " + arg;
            case Opcodes.BRF: return "brf " + arg;
            case Opcodes.BR: return "br " + arg;
            case Opcodes.CALL: return "call " + arg;
            case Opcodes.TRAP: return "trap ";
        }
        // An opcode without a case above is treated as an internal error.
        throw new InternalError("unknown opcode");
    }
}

// Subroutine is a class that represents a callable function.
public class Subroutine {
    //
    // a declaration of how many parameters this function needs
    //  the interpreter will check number of parameters at compile time, too
    public int num_parameters;

    //
    // records where this subroutine was defined
    //
    //  for Subroutine subclasses that are already built into the system,
    //   just return default (0) values.
    //
    public int def_line;
    public int def_col;

    /// <summary>
    /// The base Execute returns INT 0; built-ins override it.
    /// </summary>
    public virtual Value Execute(Value[] args, VarCollection vars) {
        return Value.MakeZero();
    }
}

internal class PrintSubroutine : Subroutine {
    public PrintSubroutine() {
        num_parameters = 1;
    }

    public override Value Execute(Value[] args, VarCollection vars) {
        System.Console.WriteLine(args[0].content);
        return Value.MakeZero();
    }
}

internal class SubstrSubroutine : Subroutine {
    public SubstrSubroutine() {
        num_parameters = 3;
    }

    public override Value Execute(Value[] args, VarCollection vars) {
        
        String source = args[0].content;
        int begin;
        try {
            // Positions are zero-based character offsets, so substr("hello", 1, 3) gives "ell".
            // Content with a decimal point, such as "1.0", fails Int32.Parse and is reported as
            // invalid.
            begin = Int32.Parse(args[1].content);
        }
        catch (FormatException) {
            throw new RuntimeError("invalid position value " + args[1].content);
        }
        int length;
        try {
            length = Int32.Parse(args[2].content);
        }
        catch (FormatException) {
            throw new RuntimeError("invalid length value " + args[2].content);
        }

        try {
            return new Value(Types.STRING, source.Substring(begin, length));
        }
        catch (ArgumentOutOfRangeException) {
            throw new RuntimeError("position and/or length are out of range");
        }
    }

}

//
// Length of a string
//

internal class LenSubroutine : Subroutine {
    public LenSubroutine() {
        num_parameters = 1;
    }

    public override Value Execute(Value[] args, VarCollection vars) {
        
        String source = args[0].content;

        // The length comes back as INT, so arithmetic on it with other INTs stays INT.
        return new Value(Types.INT, source.Length.ToString());
        
    }

}

//
// *Throw* an error to test handling of errors
//

internal class ErrorSubroutine : Subroutine {
    public ErrorSubroutine() {
        num_parameters = 0;
    }

    public override Value Execute(Value[] args, VarCollection vars) {

        throw new RuntimeError("this is a script generated error"); 

    }

}


// Interpreter actually loads and runs FreedomScript programs.
//  Example:
//     TextReader source = new StreamReader("prog.txt");
//     Interpreter interp = new Interpreter();
//     interp.Load(source);
//     interp.Run(StepByStep.NO);

public class Interpreter {
    private Hashtable labels;
    private ArrayList opcodes;
    private Stack program_stack;
    private Hashtable subroutines;
    private Hashtable user_subroutines;
    private Compiler compiler;
    private int program_counter;
    private int last_executed_line;
    public VarCollection vars;
    internal int last_line;
    internal int last_col;

    public bool AtEndOfCode() {
        return program_counter == opcodes.Count;
    }

    public int LastExecutedLine() {
        return last_executed_line;
    }

    public Interpreter() {
        labels = new Hashtable();
        opcodes = new ArrayList();
        program_counter = 0;
        program_stack = new Stack();
        // VarCollection reads last_line and last_col for its error messages, so it is given this
        // instance.
        vars = new VarCollection(this);
        last_line = 0;
        last_col = 0;
        last_executed_line = 0;

        //
        // built-in Subroutines - register the built in libraries so they're available at runtime
        //  and so the compiler can make sure that calls to them have the right number of
        //  parameters.
        //
        subroutines = new Hashtable();
        user_subroutines = new Hashtable();
		
        compiler = new Compiler(this);

        RegisterSubroutine("print", new PrintSubroutine());
        RegisterSubroutine("error", new ErrorSubroutine());
        RegisterSubroutine("substr", new SubstrSubroutine());
        RegisterSubroutine("len", new LenSubroutine());

    }

    //
    // Load a program from the given text stream
    //

    public void Load(TextReader input) {
        Tokenizer t = new Tokenizer(input);

        compiler.Compile(t);
    }

    //    
    // Register a user's subroutine for use by the interpreter.
    //

    public void RegisterSubroutine(String name, Subroutine data) {
        //
        //  Limit demo to adding 2 subroutines beyond the built-ins...
        //
        if (Democounter >= Demolimit) {
            throw new RuntimeError("Demo Version is limited to adding only two subroutines! Visit www.scriptvendor.example or the Unity asset store for full version. Thank you for trying Freedom Script!");
        }
        // Names are stored lowercased. CALL and VerifyCall look names up exactly as given.
        name = name.ToLower();     // case insensitive function names

        subroutines[name] = data;
        // The count goes up after storing, and registering a name again still uses up a slot.
        Democounter++;
    }

    internal void RegisterUserSubroutine(String name, int num_parameters, int def_line, int def_col) {
        // make sure we haven't seen this subroutine before
        if (user_subroutines.ContainsKey(name)) {
            // A second definition fails, and the message cites both the first and the new
            // position.
            Subroutine first = (Subroutine) user_subroutines[name];
            throw new SyntaxError("subroutine " + name + " was defined on line " +
                first.def_line + ", column " + first.def_col +
                " (but is redefined on line " +
                def_line + ", column " + def_col + ")");
        }

        // User SUBs are recorded as plain Subroutine objects, used only for arity and
        // definition-position checks. Their bodies run from labels, never through Execute.
        Subroutine sub = new Subroutine();

        sub.num_parameters = num_parameters;
        sub.def_line = def_line;
        sub.def_col = def_col;
        
        user_subroutines[name] = sub;
    }

    internal bool HasSubroutine(String name) {
        return subroutines.ContainsKey(name) || user_subroutines.ContainsKey(name);
    }

    internal void VerifyCall(String name, int num_params, int call_line, int call_col) {
        if (!HasSubroutine(name)) {
            throw new SyntaxError("subroutine " + name + 
                " with " + num_params + " parameters called on line " +
                call_line + ", column " + call_col + " is not defined");
        }

        Subroutine sub;
        bool user_sub;

        if (subroutines.ContainsKey(name)) {
            user_sub = false;
            sub = (Subroutine) subroutines[name];
        }
        else {
            user_sub = true;
            sub = (Subroutine) user_subroutines[name];
        }

        if (sub.num_parameters != num_params) {
            if (user_sub) {
                throw new SyntaxError("called subroutine " + name +
                    " with " + num_params + " parameters on line " + call_line + ", column " +
                    call_col + " (but this subroutine needs " + sub.num_parameters +
                    " parameters and it was defined on line " + sub.def_line + ", column " + 
                    sub.def_col + ")");
            }
            else {
                throw new SyntaxError("called subroutine " + name +
                    " with " + num_params + " parameters on line " + call_line + ", column " +
                    call_col + " (but this subroutine needs " + sub.num_parameters +
                    " parameters)");
            }
        }
    }

    internal void Emit(Opcode op) {
        opcodes.Add(op);
    }

    internal void EmitLabel(String label) {
        // a little shortcut: just store the location of the label in the labels hash.
        labels[label] = opcodes.Count;
    }

    //
    // ResolveLabel finds the opcode that matches the given label.
    //

    private int ResolveLabel(String label) {
        if (!labels.ContainsKey(label)) {
            throw new InternalError("internal error: label " + label + " not found");
        }

        return (int) labels[label];
    }

    //
    // Fetch returns the next instruction to be executed
    //   set interpreter status details (like current line in file) along the way
    //

    private Opcode Fetch() {
        // return the next opcode to run
        Opcode op = (Opcode) opcodes[program_counter++]; 

        // These feed the positions shown in runtime error messages, including the ones
        // VarCollection builds.
        last_line = op.line;
        last_col = op.col;

        return op;
    }

    //
    // Run actually executes the stored bytecode program
    //

    public void Run(StepByStep sbs) {
        // Run resumes at program_counter, so after returning at a TRAP, the next Run continues
        // just past that TRAP. With no opcodes at all, this first Fetch throws from the ArrayList
        // index.
        Opcode instr = Fetch();
        int step_until_ret = 0;

        while (true) {
            // A fresh Value is made on every pass because the PUSH cases push this very object.
            // Reusing one object would make every pushed constant share the same storage.
            Value tmp_val = new Value();

            switch (instr.code) {
                case Opcodes.TRAP:
                    last_executed_line = last_line;
                    if (sbs == StepByStep.STEP_INTO || sbs == StepByStep.STEP_OVER) {
                        return;
                    }
                    break;

                case Opcodes.NEW_FRAME: {
                        vars.NewFrame();

                        // Order matters here. The frame must exist before MakeLocalVar, and
                        // @return must be local before SetVar runs; otherwise SetVar would write a
                        // global @return that any nested call overwrites.
                        vars.MakeLocalVar("@return");

                        // The top of the stack here must be the boxed int pushed by CALL, and a
                        // Value there makes this cast throw. Fetch has already advanced
                        // program_counter, so a CALL at index 10 pushed 11, the instruction after
                        // it.
                        tmp_val.content = ((int) program_stack.Pop()).ToString();
                        tmp_val.type = Types.INT;

                        vars.SetVar("@return", tmp_val);

                        break;
                    }

                case Opcodes.RET: {  
                    // @return is read before RemoveFrame because after the pop GetVar would search
                    // the caller's frame or the globals instead.
                    tmp_val = vars.GetVar("@return");
                    program_counter = Int32.Parse(tmp_val.content);
                    vars.RemoveFrame();

                    // if we hit a RET and the step_until_ret instruction is counting down...
                    if (step_until_ret > 0) {
                        if (step_until_ret == 1) {
                            sbs = StepByStep.STEP_OVER;
                        }
                        step_until_ret = step_until_ret - 1;
                    }
                    break;
                }
                
                case Opcodes.OP: {
                    DoOperation(instr);
                    break;
                }

                case Opcodes.PUSH_VAR: {
                    // The stored Value itself is pushed, not a copy. Any code that changes a
                    // popped Value must copy it first.
                    program_stack.Push(vars.GetVar(instr.arg));
                    break;
                }

                case Opcodes.PUSH_INT: {
                    tmp_val.type = Types.INT;
                    tmp_val.content = instr.arg;
                    program_stack.Push(tmp_val);
                    break;
                }

                case Opcodes.PUSH_DOUBLE: {
                    tmp_val.type = Types.DOUBLE;
                    tmp_val.content = instr.arg;
                    program_stack.Push(tmp_val);
                    break;
                }

                case Opcodes.PUSH_STRING: {
                    tmp_val.type = Types.STRING;
                    tmp_val.content = instr.arg;
                    program_stack.Push(tmp_val);
                    break;
                }

                case Opcodes.POP_BIND: {
                    tmp_val = (Value) program_stack.Pop();
                    vars.SetVar(instr.arg, tmp_val);
                    break;
                }

                case Opcodes.LOCAL: {
                    vars.MakeLocalVar(instr.arg);
                    break;
                }

                case Opcodes.BRF: {
                    tmp_val = (Value) program_stack.Pop();

                    if (!IsTrue(tmp_val)) {
                        program_counter = ResolveLabel(instr.arg);
                    }
                    break;
                }

                case Opcodes.BR: {
                    program_counter = ResolveLabel(instr.arg);
                    break;
                }

                case Opcodes.CALL: {
                    // Built-ins are looked up first, so a user SUB that shares a built-in's name
                    // is never reached here. VerifyCall checks the tables in the same order.
                    if (subroutines.ContainsKey(instr.arg)) {
                        // we are calling a builtin subroutine...
                        try {
                            // SetVar keeps @result in the current frame only if that frame already
                            // holds a local @result; otherwise it goes to the global table.
                            vars.SetVar("@result", DoCall(instr.arg));
                        }
                        catch (RuntimeError ex) {
                            throw new RuntimeError("runtime error in SUB " + instr.arg + 
                               " on line " + last_line + ", column " + last_col + 
                               "\n" + ex.Message);
                        }
                    }
                    else {
                        // This increment comes before the STEP_OVER check below, so the call that
                        // starts a step-over begins the count at 1, not 2.
                        if (step_until_ret > 0) {
                            step_until_ret = step_until_ret + 1;
                        }

                        // stepping over a call: run until this call returns
                        if (sbs == StepByStep.STEP_OVER) {
                            step_until_ret = 1;
                            sbs = StepByStep.NO;
                        }

                        // we are calling a user defined subroutine...
                        program_stack.Push(program_counter);
                        program_counter = ResolveLabel(instr.arg);
                    }

                    break;
                }

                default:
                    throw new InternalError("unknown opcode: " + instr.ToString());
            }

            // This test comes before Fetch, so reaching the end ends Run normally. That includes a
            // branch to a label placed after the last opcode.
            if (program_counter == opcodes.Count) {
                return;               
            }

            instr = Fetch();
        }
    }

    //
    // DoOperation executes the given operation on top of the stack.
    //

    private void DoOperation(Opcode opcode) {
        String oper = opcode.arg;

        if (oper.Equals("neg") || oper.Equals("not")) {
            // it copies the value..for operator
            Value v1 = new Value((Value) program_stack.Pop());

            switch (oper) {
                case "neg":
                    // The sign flip is textual and the type is kept, so "5" becomes "-5" and "-5"
                    // becomes "5".
                    if (v1.content[0] == '-') {
                        v1.content = v1.content.Substring(1);
                    }
                    else {
                        v1.content = "-" + v1.content;
                    }
                    break;

                case "not":
                    if (IsTrue(v1)) {
                        // not keeps the operand's type. It writes false as "" and true as "1".
                        v1.content = "";
                    }
                    else {
                        v1.content = "1";
                    }
                    break;
            }

            program_stack.Push(v1);
        }
        else if (oper == "&") {
            // The right operand comes off first, so "a" & "b" gives "ab". The result is always
            // STRING.
            Value v1 = (Value) program_stack.Pop();
            Value v2 = (Value) program_stack.Pop();

            program_stack.Push(new Value(Types.STRING, v2.content + v1.content));
        }
        else {
            Value v1, v2;

            // v1 is popped first and is the right operand; v2 is the left one. For a - b, d1 holds
            // a and d2 holds b.
            v1 = (Value) program_stack.Pop();
            v2 = (Value) program_stack.Pop();

            Value res = new Value();
            double d1, d2;

            try {
                d1 = double.Parse(v2.content, CultureInfo.InvariantCulture);
            }
            catch (FormatException) {
                // Content that is not a number counts as 0, so "abc" + 1 gives 1.
                d1 = 0.0;
            }
            try {
                d2 = double.Parse(v1.content, CultureInfo.InvariantCulture);
            }
            catch (FormatException) {
                d2 = 0.0;
            }

            //
            // strings can be compared with all the comparators in this language;
            //  we want "demo" < "dodo" to work, but not mental gymnastics to force that
            //

            bool bothStrings;

            if (v2.type == Types.STRING && v1.type == Types.STRING) {
                bothStrings = true;
            }
            else {
                bothStrings = false;
            }

            //
            // figure out what the return type will be (and whether we need
            //  to chop the decimal point to convert addition of two integers into 
            //  an integer result (we have to do this since we store the numeric types as
            //  doubles at this point.
            //

            bool noDecimalsCouldBePresent;

            // Any DOUBLE or STRING operand makes the result DOUBLE, comparisons included. "2" +
            // "3" yields DOUBLE 5, and "a" < "b" yields DOUBLE 1.
            if (v2.type == Types.DOUBLE || v1.type == Types.DOUBLE ||
                v2.type == Types.STRING || v1.type == Types.STRING) {

                noDecimalsCouldBePresent = false;

                // set the return type for all the operators
                switch (oper) {
                    case "+":
                    case "-":
                    case "<=":
                    case "<":
                    case ">":
                    case ">=":
                    case "&":
                    case "=":
                    case "*":
                    case "/":
                    case "^":
                    case "div":
                    case "mod":
                    case "and":
                    case "or":
                        {
                            res.type = Types.DOUBLE;
                            break;
                        }
                }
            }
            else {
                // set the return type for all the operators
                switch (oper) {
                    // Between two INTs only / and ^ give DOUBLE. For example, 7 / 2 gives 3.5,
                    // while 7 div 2 gives INT 3.
                    case "/":
                    case "^":
                        {
                            res.type = Types.DOUBLE;
                            noDecimalsCouldBePresent = false;
                            break;
                        }
                    default:
                        {
                            res.type = Types.INT;
                            noDecimalsCouldBePresent = true;
                            break;
                        }
                }
            }

            double op_result;

            switch (oper) {
                case "+":
                    op_result = d1 + d2;
                    break;

                case "-":
                    op_result = d1 - d2;
                    break;

                case "<=":
                    if (bothStrings) {
                        // Strings compare with String.CompareTo, which uses the current culture's
                        // ordering.
                        op_result = v2.content.CompareTo(v1.content) <= 0 ? 1 : 0;
                    }
                    else {
                        op_result = d1 <= d2 ? 1 : 0;
                    }
                    break;

                case "<":
                    if (bothStrings) {
                        op_result = v2.content.CompareTo(v1.content) < 0 ? 1 : 0;
                    }
                    else {
                        op_result = d1 < d2 ? 1 : 0;
                    }
                    break;

                case ">":
                    if (bothStrings) {
                        op_result = v2.content.CompareTo(v1.content) > 0 ? 1 : 0;
                    }
                    else {
                        op_result = d1 > d2 ? 1 : 0;
                    }
                    break;

                case ">=":
                    if (bothStrings) {
                        op_result = v2.content.CompareTo(v1.content) >= 0 ? 1 : 0;
                    }
                    else {
                        op_result = d1 >= d2 ? 1 : 0;
                    }
                    break;

                case "=":
                    if (bothStrings) {
                        op_result = v2.content.CompareTo(v1.content) == 0 ? 1 : 0;
                    }
                    else {
                        // double.Epsilon is the smallest positive double, so numbers must match
                        // almost exactly. With this test, 0.1 + 0.2 = 0.3 yields 0.
                        op_result = Math.Abs(d1 - d2) <= double.Epsilon ? 1 : 0;
                    }
                    break;

                case "*":
                    op_result = d1 * d2;
                    break;

                case "/":
                    // Double division does not throw; it gives infinity or NaN. That is why zero
                    // is tested after dividing.
                    op_result = d1 / d2;
                    if (d2 == 0.0) {
                        throw new RuntimeError("division by zero at line " + opcode.line + ", column " + opcode.col);
                    }
                    break;

                case "^":
                    op_result = Math.Pow(d1, d2);
                    break;

                case "div": {
                    int remainder;
                    try {
                        // Both operands are truncated toward zero to int first, so 7.9 div 2 is 3.
                        op_result = Math.DivRem((int) d1, (int) d2, out remainder);
                    }
                    catch (DivideByZeroException) {
                        throw new RuntimeError("division by zero at line " + opcode.line + ", column " + opcode.col);
                    }
                    break;
                }

                case "mod": {
                    int remainder;
                    try {
                        op_result = Math.DivRem((int) d1, (int) d2, out remainder);
                    }
                    catch (DivideByZeroException) {
                        throw new RuntimeError("division by zero at line " + opcode.line + ", column " + opcode.col);
                    }
                    // DivRem's remainder takes the sign of the dividend, so -7 mod 2 is -1.
                    op_result = remainder;  // only the remainder is wanted here
                    break;
                }

                case "and":
                    // Both sides are already evaluated, so there is no short-circuit. Each side is
                    // judged as a number, so a non-numeric string counts as false here.
                    op_result = (IsTrue(d1) && IsTrue(d2)) ? 1 : 0;
                    break;

                case "or":
                    op_result = (IsTrue(d1) || IsTrue(d2)) ? 1 : 0;
                    break;

                default:
                    throw new InternalError("unknown operation: " + oper);
            }

            // if this is an integer resulting operation, then chop the decimal point off
            if (noDecimalsCouldBePresent) {
                // The int cast truncates toward zero. For example, 7 div 2 stores "3".
                res.content = ((int) op_result).ToString(CultureInfo.InvariantCulture);
            }
            else {
                // Invariant culture keeps "." as the decimal separator, so the double.Parse calls
                // above can read this result back.
                res.content = op_result.ToString(CultureInfo.InvariantCulture);
            }
            program_stack.Push(res);
        }
    }

    //
    // DoCall calls a subroutine
    //

private int Democounter;  //current counter for subroutines
/// <summary>
/// Field initializers run before the constructor body. The four built-ins registered there use four
/// of the six slots, leaving two.
/// </summary>
private int Demolimit = 6;	//limit to number of user subroutines, including built-ins

    private Value DoCall(String name) {
        Subroutine sub = (Subroutine) subroutines[name];

        // retrieve all arguments from the stack
        Value[] args = new Value[sub.num_parameters];

        // Arguments were pushed left to right, so popping fills the array from the end and args[0]
        // is the first argument.
        for (int i = sub.num_parameters - 1; i >= 0; i--) {
            args[i] = (Value) program_stack.Pop();
        }

        return sub.Execute(args, vars);
    }

    //
    // IsTrue tells whether the given type, value pair represents a true value
    //

    public static bool IsTrue(double v) {
        // The double goes through its invariant string form so it meets the same zero test as a
        // stored value.
        return IsTrue(new Value(Types.DOUBLE, v.ToString(CultureInfo.InvariantCulture)));
    }
    
    /// <summary>
    /// Empty content is false for every type. A non-empty STRING is always true, even "0".
    /// Non-string content that is not a number makes Double.Parse throw FormatException.
    /// </summary>
    public static bool IsTrue(Value v) {
        // empty string is false
        if (v.content.Equals("")) {
            return false;
        }
        // non-strings that are 0 are false
        else if (v.type != Types.STRING) {
            double intval = Double.Parse(v.content, CultureInfo.InvariantCulture);
            if (Math.Abs(intval) <= double.Epsilon) {
                return false;
            }
        }
        return true;
    }
}

//
// CallVerification is just a record to verify that a call to a subroutine is valid.
//  It is stored in a list first and then verified after compilation has completed.
//  I decided it would make it possible to have forward subroutine references, but it
//  might not be a good idea for any number of reasons.
//

internal class CallVerification {
    internal String name;
    internal int num_params;
    internal int line;  // line in which the call was made
    internal int col;   
}

} // namespace
