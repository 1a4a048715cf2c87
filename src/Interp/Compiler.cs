using System;
using System.Collections;

namespace Interp
{
  internal enum Opcodes
  {
    NEW_FRAME,
    RET,
    OP,
    PUSH_VAR,
    PUSH_INT,
    PUSH_DOUBLE,
    PUSH_STRING,
    POP_BIND,
    LOCAL,
    BRF,
    BR,
    CALL,
    TRAP
  };

  /// <summary>
  /// Single-pass recursive-descent compiler that emits opcodes and labels straight into the
  /// Interpreter.
  /// </summary>
  internal class Compiler
  {
    int gensym_counter;
    bool in_sub;
    int sub_line;
    int sub_col;
    Interpreter interp;
    /// <summary>
    /// These are calls to SUBs that were not yet defined when the call was compiled; they are
    /// checked at the end of Compile.
    /// </summary>
    ArrayList call_verifs;

    internal Compiler(Interpreter interp)
    {
      gensym_counter = 0;
      this.interp = interp;
    }

    int GetIncCounter()
    {
      gensym_counter += 1;
      return gensym_counter;
    }

    internal void Compile(Tokenizer tz)
    {
      // a list to keep track of the calls to 
      // subroutines that were defined after the 
      // calls in the freedom script...
      call_verifs = new ArrayList();

      // Statements are compiled until the current token has type "EOF"; an empty source emits
      // nothing.
      while (!tz.GetLastToken().type.Equals("EOF"))
      {
        CompileStatement(tz);
      }

      // By now every SUB in the source is registered, so calls compiled before their definition
      // can be checked.
      foreach(CallVerification cv in call_verifs)
      {
	interp.VerifyCall(cv.name, cv.num_params, cv.line, cv.col);
      }
    }

    /// <summary>
    /// This checks the current token's text and then advances. On a mismatch it throws without
    /// consuming the token.
    /// </summary>
    void Match(Tokenizer tz, string content)
    {
      Token t = tz.GetLastToken();
      if (!(content.Equals(t.content)))
        throw new SyntaxError("expected \"" + content +
             "\", but got \"" + t.content + "\" on line " + t.line + ", column " + t.col);
      tz.NextToken();
    }

    void Emit(Opcode op)
    {
      interp.Emit(op);
    }

    void EmitLabel(string label)
    {
      interp.EmitLabel(label);
    }

    // top-level/generic statement
    void CompileStatement(Tokenizer tz)
    {
      Token t = tz.GetLastToken();

      int line = t.line, col = t.col;

      if (t.content.Equals("if"))
      {
        CompileIfStatement(tz);
        return;
      }

      if (t.content.Equals("while"))
      {
        CompileWhileStatement(tz);
        return;
      }

      if (t.content.Equals("for"))
      {
        CompileForStatement(tz);
        return;
      }

      if (t.content.Equals("sub"))
      {
	      // A single flag tracks nesting, so a SUB inside a SUB is rejected. sub_line and sub_col
	      // still hold the outer SUB for the message.
	      if (in_sub)
        {
          throw new SyntaxError(
            "can not define a SUB inside another SUB " +
            "(current SUB was started on line " + sub_line + ", column " + sub_col + ")");
        }

        in_sub = true;
        sub_line = t.line;
        sub_col = t.col;

        CompileSubStatement(tz);

        in_sub = false;
        return;
      }

      if (t.content.Equals("return"))
      {
        if (!in_sub)
        {
          throw new SyntaxError(
            "can not use RETURN outside of a SUBroutine " +
            "(line " + t.line + ", column " + t.col + ")");
        }

	// t is reassigned below, so the RETURN keyword's position is kept here for the TRAP.
	Token rt = t; // return token

        Match(tz, "return");
        CompileExpression(tz);

        // pop the expression's value into
	// a hidden variable named @result,
	// which will be picked up by CALL
	// after RET is performed
        t = tz.GetLastToken();
        Emit(new Opcode(Opcodes.POP_BIND, "@result", t.line, t.col));

	// return from the sub
	Emit(new Opcode(Opcodes.RET, t.line, t.col));

	// return statement is done, so suspend execution
	Emit(new Opcode(Opcodes.TRAP, rt.line, rt.col));
        return;
      }

      if (t.content.Equals("local"))
      {
        if (!in_sub)
        {
          throw new SyntaxError(
            "can not use LOCAL outside of a SUBroutine " +
            "(line " + t.line + ", column " + t.col + ")");
        }
	Token lt = t; // local token
	CompileLocalStatement(tz);

	// local statement is done, so suspend execution
	Emit(new Opcode(Opcodes.TRAP, lt.line, lt.col));
	return;
      }

      // Any other statement starts with a name and is told apart by one token of lookahead: "="
      // makes an assignment, "(" a call.
      string id = t.content;

      tz.NextToken();
      t = tz.GetLastToken();
      // Only subroutines registered so far are known here. A bare name of a later SUB therefore
      // falls through to the unknown-statement error instead.
      if (interp.HasSubroutine(id) && !t.content.Equals("("))
      {
        throw new SyntaxError(
                  "missing \"(\" on line " + t.line + ", column " + t.col + " ?" );
      }


      if (t.content.Equals("="))
      {
        Match(tz, "=");
        t = tz.GetLastToken();
        CompileExpression(tz);
        // t is taken before the expression, so the bind carries the position of the expression's
        // first token.
        Emit(new Opcode(Opcodes.POP_BIND, id, t.line, t.col));
      }
      else if (t.content.Equals("("))
      {
        CompileCall(tz, id, line, col);
      }
      else
      {
        if (id.Equals(")"))
          throw new SyntaxError(
                  "extra \")\" on line " + line + ", column " + col);
        else
          throw new SyntaxError(
                  "unknown statement at line " + line + ", column " + col +
                  " (maybe missing \"(\" ?)" );
      }

      // done with the statement, so suspend execution
      Emit(new Opcode(Opcodes.TRAP, line, col));
    }

    /// <summary>
    /// Arguments are compiled left to right, each pushing one value, before CALL. The count is
    /// checked against the SUB's parameters now or at the end of Compile.
    /// </summary>
    void CompileCall(Tokenizer tz, string sub_name, int call_line, int call_col)
    {
      // left paren and args comes after sub name
      int num_params = CompileArgumentList(tz);


      // if the sub has been defined already (i.e. it precedes the call
      // in the source code)
      if (interp.HasSubroutine(sub_name))
      {
        // verify the call because we know (now) that there are arguments
        interp.VerifyCall(sub_name, num_params, call_line, call_col);
      }
      else // otherwise add the verification to a list and waits for
      {    // the end of the compile to be checked then...
        CallVerification cv = new CallVerification();
	cv.name = sub_name;
	cv.num_params = num_params;
	cv.line = call_line;
	cv.col = call_col;
	call_verifs.Add(cv);
      }


      Emit(new Opcode(Opcodes.CALL, sub_name, call_line, call_col));
    }

    // local statement
    void CompileLocalStatement(Tokenizer tz)
    {
      Match(tz, "local");

      // Each name becomes one LOCAL. Names are separated by commas, and at least one is required.
      Token var = tz.GetLastToken();
      CheckIfIdent(var, "variable name");
      Emit(new Opcode(Opcodes.LOCAL, var.content, var.line, var.col));
      tz.NextToken();

      var = tz.GetLastToken();
      while (var.content.Equals(","))
      {
        Match(tz, ",");
        var = tz.GetLastToken();
        CheckIfIdent(var, "variable name");
        Emit(new Opcode(Opcodes.LOCAL, var.content, var.line, var.col));
	tz.NextToken();
	var = tz.GetLastToken();
      }
    }

    void CompileSubStatement(Tokenizer tz)
    {
      int endl = GetIncCounter();

      string name;

      // emit the branch before the sub,
      // to skip it when we come here...
      Token t = tz.GetLastToken();
      // This branch keeps top-level flow from running the body when it reaches the SUB; only CALL
      // enters, at the name label.
      Emit(new Opcode(Opcodes.BR, "@lbl" + endl, t.line, t.col));

      // eat "sub"
      Match(tz, "sub");
      t = tz.GetLastToken();
      CheckIfIdent(t, "SUBroutine name");
      name = t.content;
      tz.NextToken();

      EmitLabel(name);

      t = tz.GetLastToken();
      Emit(new Opcode(Opcodes.NEW_FRAME, t.line, t.col));

      Match(tz, "(");
      t = tz.GetLastToken();
      // Parameters are stacked so they pop in reverse. Arguments are pushed left to right, so for
      // sub f(a, b) called as f(1, 2) the value 2 is on top and is bound to b first, then 1 to a.
      Stack stack = new Stack();
      while (!t.content.Equals(")"))
      {
        CheckIfIdent(t, "parameter name");
        stack.Push(t);
        tz.NextToken();
        t = tz.GetLastToken();
        if (t.content.Equals(","))
        {
          Match(tz, ",");
          t = tz.GetLastToken();
        }
      }
      Match(tz, ")");

      // Registering before the body is compiled lets recursive calls inside the body be verified
      // at once. stack.Count is the declared parameter count.
      interp.RegisterUserSubroutine(name, stack.Count, sub_line, sub_col);

      // before we bind the parameters to their values, suspend
      // execution at this point, because the interpreter has
      // to push the arguments onto the stack before proceeding.
      // In this case, this TRAP must appear after the call to
      // RegisterUserSubroutine above because that is the BIND
      // that binds the parameter count to the subroutine's name
      // that we check against the actual number of arguments in
      // the call itself.
      Emit(new Opcode(Opcodes.TRAP, sub_line, sub_col));

      // pop the arguments off the stack
      // and bind the lot to the variables
      while (stack.Count > 0)
      {
        t = (Token)stack.Pop();
        Emit(new Opcode(Opcodes.LOCAL, t.content, t.line, t.col));
        Emit(new Opcode(Opcodes.POP_BIND, t.content, t.line, t.col));
      }

      // statements...
      t = tz.GetLastToken();
      while (!IsEndKeyword(t.content))
      {
        CompileStatement(tz);
        t = tz.GetLastToken();
      }

      if (!t.content.Equals("endsub"))
      {
        throw new SyntaxError(
                  "expected \"endsub\" to close the SUB statement at line " 
		  + sub_line + ", column " + sub_col + 
		  "\n(but got \"" + t.content + "\" instead at line " + 
                  t.line + ", column " + t.col + ")" );
      }
      Match(tz, "endsub");


      // return 0 per default
      t = tz.GetLastToken();
      // Falling off the end of the body returns 0 through @result, the same hidden variable RETURN
      // fills.
      Emit(new Opcode(Opcodes.PUSH_INT, "0", t.line, t.col));
      Emit(new Opcode(Opcodes.POP_BIND, "@result", t.line, t.col));

      // return from the sub
      Emit(new Opcode(Opcodes.RET, t.line, t.col));

      EmitLabel("@lbl" + endl);
    }

    // while statement
    void CompileWhileStatement(Tokenizer tz)
    {
      int beginl = GetIncCounter();
      int endl = GetIncCounter();
      int line, col;

      // "while"
      Token start_token = tz.GetLastToken();
      line = start_token.line; col = start_token.col;
      Match(tz, "while");

      // label that the loop condition begins at...
      EmitLabel("@lbl" + beginl);

      // ... expression (signed boolean value)
      CompileExpression(tz);

      start_token = tz.GetLastToken();
      // The TRAP emitted after this BRF runs only on passes whose condition held, not on the one
      // that exits.
      Emit(new Opcode(Opcodes.BRF, "@lbl" + endl, start_token.line, start_token.col));

      // do...
      Match(tz, "do");

      // suspend execution while loop header is resolved...
      Emit(new Opcode(Opcodes.TRAP, line, col));

      // statements...
      start_token = tz.GetLastToken();
      while (!IsEndKeyword(start_token.content))
      {
	CompileStatement(tz);
        start_token = tz.GetLastToken();
      }

      if (!start_token.content.Equals("endwhile"))
      {
        throw new SyntaxError(
                  "expected \"endwhile\" to close the while statement at line " +
                  line + ", column " + col +
                  "\n(but got \"" + start_token.content +  "\" instead at line " + 
                  start_token.line + ", column " + start_token.col + ")"
                  );

      }
      Match(tz, "endwhile");


      // branch back to the condition
      start_token = tz.GetLastToken();
      Emit(new Opcode(Opcodes.BR, "@lbl" + beginl, start_token.line, start_token.col));

      // the end label
      EmitLabel("@lbl" + endl);
    }


    void CompileForStatement(Tokenizer tz)
    {
      int beginl = GetIncCounter();
      int endl = GetIncCounter();
      int line, col;
      string iterator_name;


      // "for"
      Token start_token = tz.GetLastToken(); // so we can check it later
      line = start_token.line; col = start_token.col;
      Match(tz, "for");

      // the initial assignment
      start_token = tz.GetLastToken();
      CheckIfIdent(start_token, "FOR loop variable");
      iterator_name = start_token.content;
      tz.NextToken();
      Match(tz, "=");
      CompileExpression(tz);

      // bind the initial value to the loop variable
      start_token = tz.GetLastToken();
      Emit(new Opcode(Opcodes.POP_BIND, iterator_name, start_token.line, start_token.col));
      
      // to
      Match(tz, "to");

      // the loop condition...
      EmitLabel("@lbl" + beginl);
      start_token = tz.GetLastToken();
      Emit(new Opcode(Opcodes.PUSH_VAR, iterator_name, start_token.line, start_token.col));
      CompileExpression(tz);

      start_token = tz.GetLastToken();
      Emit(new Opcode(Opcodes.OP, "<=", start_token.line, start_token.col));

      // check end condition here...
      Emit(new Opcode(Opcodes.TRAP, line, col));
      // The TRAP just above comes before this BRF, so unlike in while it also runs on the final,
      // failing check.
      Emit(new Opcode(Opcodes.BRF, "@lbl" + endl, start_token.line, start_token.col));

      // do
      Match(tz, "do");

      // statements...
      start_token = tz.GetLastToken();
      while (!IsEndKeyword(start_token.content))
      {
	CompileStatement(tz);
        start_token = tz.GetLastToken();
      }

      if (!start_token.content.Equals("endfor"))
      {
        throw new SyntaxError(
                  "expected \"endfor\" to close the for statement at line " +
                  line + ", column " + col + 
                  "\n(but got \"" + start_token.content + "\" instead at line " +
                  start_token.line + ", column " + start_token.col + ")"
                  );

      }
      Match(tz, "endfor");

      // increment the iterator
      start_token = tz.GetLastToken();
      Emit(new Opcode(Opcodes.PUSH_VAR, iterator_name, start_token.line, start_token.col));
      Emit(new Opcode(Opcodes.PUSH_INT, "1", start_token.line, start_token.col));
      Emit(new Opcode(Opcodes.OP, "+", start_token.line, start_token.col));
      Emit(new Opcode(Opcodes.POP_BIND, iterator_name, start_token.line, start_token.col));

      // branch back to the condition
      Emit(new Opcode(Opcodes.BR, "@lbl" + beginl, start_token.line, start_token.col));

      // the end label
      EmitLabel("@lbl" + endl);
    }

    // Returns the number of arguments in the list
    int CompileArgumentList(Tokenizer tz)
    {
      // An empty list "()" gives 0. Arguments must be separated by commas; anything else after an
      // argument is an error.
      int num_params = 0;
      // "("
      Match(tz, "(");
      Token t = tz.GetLastToken();
      while (!t.content.Equals(")"))
      {
        num_params += 1;
        CompileExpression(tz); // pushes the value on the runtime stack

        t = tz.GetLastToken();
        if (!(t.content.Equals(")")))
        {
          if (!(t.content.Equals(",")))
            throw new SyntaxError(
                      "expected comma or \")\" at line " + t.line +
                      ", column " + t.col + " (maybe missing \"(\" ?)");
          Match(tz, ",");
          t = tz.GetLastToken();
        }
      }


      // ")"
      Match(tz, ")");


      return num_params;
    }

    /// <summary>
    /// "End Of File" counts as an end keyword, so an unclosed block leaves its statement loop and
    /// then fails the matching end check.
    /// </summary>
    bool IsEndKeyword(string keyword)
    {
      if (keyword.Equals("endif") || keyword.Equals("endfor") || keyword.Equals("endsub") || keyword.Equals("endwhile") || keyword.Equals("End Of File"))
        return true;
      else
        return false;
    }

    /// <summary>
    /// These are reserved words, which CheckIfIdent rejects as names.
    /// </summary>
    bool IsKeyword(string keyword)
    {
      if (keyword.Equals("endif") || keyword.Equals("endfor") || keyword.Equals("endsub") || keyword.Equals("endwhile") ||
          keyword.Equals("if") || keyword.Equals("for") || keyword.Equals("sub") || keyword.Equals("while") ||
          keyword.Equals("to") || keyword.Equals("do") || 
          keyword.Equals("local") || keyword.Equals("return") || // some statements that takes control back to the caller are also keywords
          keyword.Equals("mod") || keyword.Equals("div") || keyword.Equals("or") || keyword.Equals("not") || keyword.Equals("and"))
        return true;
      else
        return false;
    }

    void CheckIfIdent(Token t, string expected)
    {
      if (!t.type.Equals("id") || IsKeyword(t.content))
        throw new SyntaxError("expected a " + expected + " at line " + t.line + ", column " + t.col);
    }

    // if statement
    void CompileIfStatement(Tokenizer tz)
    {
      // Layout is: condition, TRAP, BRF @else, then-part, BR @end, @else, else-part, @end. The BR
      // and both labels are emitted even without an else.
      int elsel = GetIncCounter();
      int endl = GetIncCounter();
      int line, col;

      // "if"
      Token start_token = tz.GetLastToken();
      line = start_token.line; col = start_token.col;
      Match(tz,"if");

      // .. expression (signed boolean value)
      CompileExpression(tz);

      // suspend before the condition, so we know which statement
      // to debug (if we are to debug)
      Emit(new Opcode(Opcodes.TRAP, line, col));

      start_token = tz.GetLastToken();
      Emit(new Opcode(Opcodes.BRF, "@lbl" + elsel, start_token.line, start_token.col));

      // the then...
      Match(tz, "then");

      // statements
      start_token = tz.GetLastToken();
      while (!start_token.content.Equals("else") && !IsEndKeyword(start_token.content))
      {
        CompileStatement(tz);
        start_token = tz.GetLastToken();
      }

      // branch around the if's statements if we're here
      Emit(new Opcode(Opcodes.BR, "@lbl" + endl, start_token.line, start_token.col));

      // tell the expression on where to
      // branch to if it is false
      EmitLabel("@lbl" + elsel);

      if (start_token.content.Equals("else"))
      {
        // we omit the trap here because we currently
        // don't have the line and column numbers for
        // the statement that follows the else.

 
        // else
        Match(tz, "else");

        // statements
        start_token = tz.GetLastToken();
        while (!start_token.content.Equals("endif") && !IsEndKeyword(start_token.content))
        {
          CompileStatement(tz);
          start_token = tz.GetLastToken();
        }
      }

      // Any other end keyword reaching here, such as endwhile, is reported as a mismatch.
      if (start_token.content.Equals("endif"))
      {
        Match(tz, "endif");
      }
      else
      {
        throw new SyntaxError(
                  "expected \"endif\" to close the if statement at line " +
                  line + ", column " + col +
                  "\n(but got \"" + start_token.content + "\" instead at line " +
                  start_token.line + ", column " + start_token.col + ")");
      }

      // branch here if we got an else clause...
      EmitLabel("@lbl" + endl);
    }


    // expressions...
    void CompileExpression(Tokenizer tz)
    {
      // Precedence from lowest to highest is or, and, not, relational, + - &, * / mod div, ^,
      // unary minus, then parentheses and primaries. Each method parses one level below what its
      // name suggests, so this one parses or-chains. Operands are emitted before their OP, and the
      // loops make binary operators left-associative: a - b - c is (a - b) - c.
      CompileLogicalOrTerm(tz);

      string current_token = tz.GetLastToken().content;

      // or
      while (current_token.Equals("or"))
      {
        tz.NextToken();

        Token start_token = tz.GetLastToken();
        CompileLogicalOrTerm(tz);

	Emit(new Opcode(Opcodes.OP, current_token, start_token.line, start_token.col));

        current_token = tz.GetLastToken().content;
      }
    }

    void CompileLogicalOrTerm(Tokenizer tz)
    {
      CompileLogicalAndTerm(tz);

      string current_token = tz.GetLastToken().content;

      // and
      while (current_token.Equals("and"))
      {
        tz.NextToken();

        Token start_token = tz.GetLastToken();
        CompileLogicalAndTerm(tz);

	Emit(new Opcode(Opcodes.OP, current_token, start_token.line, start_token.col));

        current_token = tz.GetLastToken().content;
      }
    }

    void CompileLogicalAndTerm(Tokenizer tz)
    {
      string current_token = tz.GetLastToken().content;

      // not
      if (current_token.Equals("not"))
      {
        tz.NextToken();

        Token start_token = tz.GetLastToken();
        // The recursion lets not cover a whole comparison: not a = b compiles as not (a = b), and
        // not not x nests.
        CompileLogicalAndTerm(tz);

	Emit(new Opcode(Opcodes.OP, "not", start_token.line, start_token.col));
        return;
      }

      CompileLogicalNotTerm(tz);
    }

    void CompileLogicalNotTerm(Tokenizer tz)
    {
      CompileRelationalTerm(tz);

      string current_token = tz.GetLastToken().content;

      // =,<,>,<=,>=
      while (current_token.Equals("=") || current_token.Equals("<") || current_token.Equals(">") ||
             current_token.Equals("<=") || current_token.Equals(">="))
      {
        tz.NextToken();

        Token start_token = tz.GetLastToken();
        CompileRelationalTerm(tz);

	Emit(new Opcode(Opcodes.OP, current_token, start_token.line, start_token.col));

        current_token = tz.GetLastToken().content;
      }
    }

    void CompileRelationalTerm(Tokenizer tz)
    {
      CompileAdditiveTerm(tz);

      string current_token = tz.GetLastToken().content;

      // +,-,&
      while (current_token.Equals("+") || current_token.Equals("-") || current_token.Equals("&"))
      {
        tz.NextToken();

        Token start_token = tz.GetLastToken();
        CompileAdditiveTerm(tz);

	Emit(new Opcode(Opcodes.OP, current_token, start_token.line, start_token.col));

        current_token = tz.GetLastToken().content;
      }
    }

    void CompileAdditiveTerm(Tokenizer tz)
    {
      CompileMultiplicativeTerm(tz);

      string current_token = tz.GetLastToken().content;

      // *, /, mod, div
      while (current_token.Equals("*") || current_token.Equals("/") || current_token.Equals("mod") || current_token.Equals("div"))
      {
        tz.NextToken();

        Token start_token = tz.GetLastToken();
        CompileMultiplicativeTerm(tz);

	Emit(new Opcode(Opcodes.OP, current_token, start_token.line, start_token.col));

        current_token = tz.GetLastToken().content;
      }
    }

    void CompileMultiplicativeTerm(Tokenizer tz)
    {
      CompileUnaryTerm(tz);

      string current_token = tz.GetLastToken().content;

      // ^
      while (current_token.Equals("^"))
      {
        tz.NextToken();

        Token start_token = tz.GetLastToken();
        // Recursing here instead of looping makes ^ right-associative: 2 ^ 3 ^ 2 compiles as 2 ^
        // (3 ^ 2) = 512. Because the base comes from CompileUnaryTerm, -2 ^ 2 is (-2) ^ 2 = 4.
        CompileMultiplicativeTerm(tz);

	Emit(new Opcode(Opcodes.OP, current_token, start_token.line, start_token.col));

        current_token = tz.GetLastToken().content;
      }
    }

    void CompileUnaryTerm(Tokenizer tz)
    {
      // -
      if (tz.GetLastToken().content.Equals("-"))
      {
        tz.NextToken();

        Token start_token = tz.GetLastToken();
        CompileUnaryTerm(tz);

	Emit(new Opcode(Opcodes.OP, "neg", start_token.line, start_token.col));
      }
      // ( .. expression .. )
      else if (tz.GetLastToken().content.Equals("("))
      {
        Match(tz, "(");
        CompileExpression(tz);
        Match(tz, ")");
      }
      // primaries...
      else
        CompileIdentOrLiteral(tz);
    }
    
    // Executes a primary...
    void CompileIdentOrLiteral(Tokenizer tz)
    {
      // get content of last token...
      Token t = tz.GetLastToken();
      
      // next token...
      tz.NextToken(); 
      Token t2 = tz.GetLastToken();

      // A known SUB name used as a value must be followed by "(".
      if (interp.HasSubroutine(t.content) && !t2.content.Equals("("))
      {
        throw new SyntaxError(
                  "missing \"(\" on line " + t2.line + ", column " + t2.col + " ?" );
      }


      // Literal types are tested before "(", so a literal followed by "(" is pushed as a value and
      // the "(" is left for the caller.
      if (t.type.Equals("string")) // string
      {
        Emit(new Opcode(Opcodes.PUSH_STRING, t.content, t.line, t.col));
      }
      else if (t.type.Equals("int")) // integer
      {
        Emit(new Opcode(Opcodes.PUSH_INT, t.content, t.line, t.col));
      }
      else if (t.type.Equals("double")) // double precision flp number
      {
        Emit(new Opcode(Opcodes.PUSH_DOUBLE, t.content, t.line, t.col));
      }
      else if (t2.content.Equals("(")) // "(" ==> call
      {
        // The value is read from @result, which both RETURN and the default at endsub set before
        // RET.
        CompileCall(tz, t.content, t.line, t.col);

	// pick up the return value from the hidden variable
	// created by the sub
	Emit(new Opcode(Opcodes.PUSH_VAR, "@result", t.line, t.col));
      }
      else // variable name
      {
        // This rejects keywords and non-identifier tokens, such as an operator where an operand
        // was expected.
        CheckIfIdent(t, "variable name");
        Emit(new Opcode(Opcodes.PUSH_VAR, t.content, t.line, t.col));
      }
    }
  }
}
