using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.CalculatorUI.CalculatorControl
{
    /// <summary>
    /// An enum used to define how to process an expression inside the Calculator.
    /// </summary>
    public enum ExpressionEvaluationAction
    {
        /// <summary>
        /// None is first, so it is the default value of an unset ExpressionEvaluationAction.
        /// </summary>
        None,
        Append,
        Replace,
        AppendResult
    }

    /// <summary>
    /// An enum used to declare the type of automatic expression we are generating.
    /// </summary>
    public enum ExpressionType
    {
        /// <summary>
        /// Numbering starts at 1, so a default (zero) ExpressionType matches no named member.
        /// </summary>
        UIExpression = 1,
        Operand = 2,
        Operator_postfix = 3,
        Operator_prefix = 4,
        Unit = 5,
        Result = 6
    }
}
