/*
 * Compiles a procedure block of enter statements, body statements and exit statements into
 * bytecode. The main path runs enter, body and exit inline, and signals fork state changes around
 * them in the order Resuming, Running, Pausing, Running. A jump then skips a tail of code that is
 * reached only through labels. The tail holds standalone enter and exit subroutines, plus three
 * handlers: unpause runs the parent's enter and then ours, pause runs our exit and then the
 * parent's, and unwind runs both exits and then keeps unwinding. Procedure and unwind labels are
 * pushed only while the body is built, so code nested in the body sees this procedure as its
 * parent.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ProcedureSyntax : TeakSyntax
    {
        readonly TeakSyntax _enter;
        readonly TeakSyntax _body;
        readonly TeakSyntax _exit;

        /// <summary>
        /// All three parts are required; an empty part still has to be passed as a syntax node.
        /// </summary>
        public ProcedureSyntax(TeakSyntax enter, TeakSyntax body, TeakSyntax exit)
        {
            Assert.That(enter != null);
            Assert.That(body != null);
            Assert.That(exit != null);

            _enter = enter;
            _body = body;
            _exit = exit;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            // Six local labels: two subroutine entry points, the three handlers registered for the
            // body, and the point where execution resumes after the tail.
            var enterSubroutine = sb.MakeLocalLabel();
            var exitSubroutine = sb.MakeLocalLabel();
            var pauseLabel = sb.MakeLocalLabel();
            var unpauseLabel = sb.MakeLocalLabel();
            var unwindLabel = sb.MakeLocalLabel();
            var resumeLabel = sb.MakeLocalLabel();

            sb.EmitOp(vm => vm.Fork.SignalStateChange(TeakFork.States.Resuming));

            // Execute the enter statements
            _enter.BuildEnter(sb);
            _enter.BuildGet(sb);
            _enter.BuildExit(sb);

            sb.EmitOp(vm => vm.Fork.SignalStateChange(TeakFork.States.Running));

            // The unpause and pause handlers are pushed only around the body, so nested procedures
            // built inside the body find them as their parent.
            sb.PushProcedure(unpauseLabel, pauseLabel);
            sb.PushUnwindLabel(unwindLabel);

            // Execute the body statements
            _body.BuildEnter(sb);
            _body.BuildGet(sb);
            _body.BuildExit(sb);

            // Pops run in reverse push order; the peeks further down run after these pops, so they
            // return the enclosing procedure's entries rather than this one's.
            sb.PopUnwindLabel();
            sb.PopProcedure();

            sb.EmitOp(vm => vm.Fork.SignalStateChange(TeakFork.States.Pausing));

            // Execute the exit statements
            _exit.BuildEnter(sb);
            _exit.BuildGet(sb);
            _exit.BuildExit(sb);

            sb.EmitOp(vm => vm.Fork.SignalStateChange(TeakFork.States.Running));

            // Skip the subroutines
            sb.EmitOp(resumeLabel.OpJump);

            sb.PinLabel(enterSubroutine);
            _enter.BuildEnter(sb);
            _enter.BuildGet(sb);
            _enter.BuildExit(sb);
            // Each subroutine ends in Return, so it can be called with CallImmediate from any
            // handler.
            sb.EmitOp(vm => vm.Return());

            sb.PinLabel(exitSubroutine);
            _exit.BuildEnter(sb);
            _exit.BuildGet(sb);
            _exit.BuildExit(sb);
            sb.EmitOp(vm => vm.Return());

            sb.PinLabel(unpauseLabel);
            // Each lambda reads Address when the op runs, not when it is emitted, so labels pinned
            // later already have addresses by then.
            var enterParent = sb.PeekEnterProcedure();

            // Null when there is no enclosing procedure; only our own enter subroutine is called
            // then.
            if (enterParent != null)
            {
                // Put the parent's enter subroutine on the eval
                sb.EmitOp(vm => vm.CallImmediate(sb, vm.TopFrame, enterParent.Address));
            }

            // Then put our own enter subroutine
            // This enter subroutine will fork in after the parent enters
            sb.EmitOp(vm => vm.CallImmediate(sb, vm.TopFrame, enterSubroutine.Address));
            sb.EmitOp(vm => vm.Return());

            sb.PinLabel(pauseLabel);
            // Put our exit subroutine
            sb.EmitOp(vm => vm.CallImmediate(sb, vm.TopFrame, exitSubroutine.Address));
            // Exit order is inner before outer, the reverse of the enter order in the unpause
            // handler.
            var parent = sb.PeekExitProcedure();

            if (parent != null)
            {
                // Put the parent's exit operationals
                sb.EmitOp(vm => vm.CallImmediate(sb, vm.TopFrame, parent.Address));
            }
            sb.EmitOp(vm => vm.Return());

            sb.PinLabel(unwindLabel);
            // Unwind will interrupt the parent, and cause us to execute
            // Our exit subroutine, then get it to resume what it was doing before
            sb.EmitOp(vm => vm.CallImmediate(sb, vm.TopFrame, exitSubroutine.Address));

            // The lambda above captures the variable parent, not its value, so both lambdas read
            // this final value; that holds only while no push or pop happens between the two
            // peeks.
            parent = sb.PeekExitProcedure();
            if (parent != null)
            {
                // Put the parent's exit operationals first
                sb.EmitOp(vm => vm.CallImmediate(sb, vm.TopFrame, parent.Address));
            }

            // Then continue unwinding through the parent
            sb.EmitOp(vm => vm.ResumeUnwind());

            // Normal completion lands here, past the whole tail.
            sb.PinLabel(resumeLabel);
        }

#region Serialization

        public new class Serializer : Serializer<ProcedureSyntax>
        {
            public override ProcedureSyntax DeserializeConstructor(
                int version, ISerializationReader serializer)
            {
                return new ProcedureSyntax(
                    serializer.Read<TeakSyntax>("Enter"),
                    serializer.Read<TeakSyntax>("Body"),
                    serializer.Read<TeakSyntax>("Exit"));
            }

            public override void SerializeConstructor(
                ProcedureSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Enter", value._enter);
                serializer.Write("Body", value._body);
                serializer.Write("Exit", value._exit);
            }
        }

#endregion
    }
}
