/*
 * Evaluates a Flee expression over other signals' current values and exposes the result as a float
 * signal named by device and own name. Variables are typed as float and resolved at each
 * evaluation by looking up "signalSource:variable" in the signal manager. After a failed or
 * incomplete evaluation, Update only evaluates on every 10th call and then every 100th. A run that
 * succeeds with every variable found brings it back to every call.
 */
using System;
using System.IO;
using System.Linq;
using Caliburn.Micro;
using Flee.PublicTypes;
using Gallanix.Logging;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    public class CalculatedSignal : ISignal
    {
        private static readonly ILogger Logger = Logger<CalculatedSignal>.Create();
        private readonly ExpressionContext _context;
        private readonly IDynamicExpression _expression;
        private float _value;
        private readonly string _deviceName;
        private readonly string _signalSource;
        private bool _veriablesFound;
        private bool _variablesFoundInLastRun;
        private int _updateCounter;
        private int _updatePrescaler = 1;

        public CalculatedSignal(string deviceName, string name, string signalSource, string expressionText)
        {
            _signalSource = signalSource;
            _deviceName = deviceName;
            Name = name;
            Expression = expressionText;
            _context = new ExpressionContext();
            // Importing Math lets expressions call its members, such as Sqrt, without a type
            // prefix.
            _context.Imports.AddType(typeof(Math));
            _context.Variables.ResolveVariableType += Variables_ResolveVariableType;
            _context.Variables.ResolveVariableValue += Variables_ResolveVariableValue;
            try
            {
                // If compilation fails, the error is logged and _expression stays null. Every
                // later Update then throws inside its try, marks the value invalid and steps the
                // prescaler up to 100.
                _expression = _context.CompileDynamic(expressionText);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }

        public string Expression { get; }

        public int UpdateRate { get; set; }

        public object Value => _value;
        public bool Valid => _veriablesFound;

        public void Update()
        {
            _updateCounter++;
            // Example: with prescaler 10, evaluation happens only on every tenth call.
            if (_updateCounter >= _updatePrescaler)
            {
                _updateCounter = 0;
                _veriablesFound = true;
                try
                {
                    //reset flag
                    _variablesFoundInLastRun = true;
                    // Converted, not unboxed: Math functions and real literals give a double.
                    _value = Convert.ToSingle(_expression.Evaluate());
                    // if we could do it every, then do it every ;-)
                    if (_variablesFoundInLastRun)
                    {
                        _updatePrescaler = 1;
                    }
                }
                catch (Exception)
                {
                    _veriablesFound = false;
                    //prescaler stepping
                    if (_updatePrescaler < 100) _updatePrescaler *= 10;
                }
            }
        }

        private void Variables_ResolveVariableType(object sender, ResolveVariableTypeEventArgs e)
        {
            e.VariableType = typeof(float);
        }

        private void Variables_ResolveVariableValue(object sender, ResolveVariableValueEventArgs e)
        {
            var signalManager = IoC.Get<ISignalManager>();
            // The full name is matched by exact, case-sensitive comparison on each evaluation; for
            // source "S" and variable x it looks for "S:x".
            var sig = signalManager.Signals.FirstOrDefault(s => s.FullName == _signalSource + ":" + e.VariableName);
            if (sig != null)
            {
                e.VariableValue = Convert.ToSingle(sig.GetValue());
            }
            else
            {
                // The prescaler can step once per missing variable, so with two missing variables
                // a single evaluation takes it from 1 straight to 100.
                _variablesFoundInLastRun = false;
                // Valid reads _veriablesFound: a variable without a signal makes the value invalid.
                _veriablesFound = false;
                //prescaler stepping
                if (_updatePrescaler < 100) _updatePrescaler *= 10;
            }
        }

        #region ISignal implementation
        public void AddValue(object value)
        {
            
        }

        public object GetValue()
        {
            return _value;
        }

        public string Name { get; }
        public string FullName => _deviceName + ":" + Name;
        public string FormattedValue => _value.ToString();
        public override string ToString()
        {
            return _value.ToString();
        }
        #endregion


    }
}
