/*
 * Command whose execute handler is the action passed in, carrying an ordering number and the
 * CompletedTest that holds its outcome.
 */
using System;
using Xamarin.Forms;
namespace ComplianceLib.ViewModels.Enforcer
{
    public class DiagnosticTest : Command
    {
        public int Sequence {
            get;
            set;
        }
        public CompletedTest Result {
            get;
            set;
        }
        public DiagnosticTest(Action execute, int sequence, CompletedTest result) : base(execute)
        {
            Sequence = sequence;
            Result = result;
        }
    }
}
