/*
 * Declares enums naming three value kinds and three stepping modes.
 */
namespace Interp
{
  public enum Types
  {
    INT,
    DOUBLE,
    STRING
  }

  public enum StepByStep
  {
    NO,
    STEP_OVER,
    STEP_INTO
  }
}
