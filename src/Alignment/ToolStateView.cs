/*
 * Exposes read-only views of a CadInputController's current tool, command name and idle state, and
 * lets callers reset its command through RequestRefresh.
 */
using CadImport;
using Collections;

namespace Alignment;

public sealed class ToolStateView
{
  private readonly CadInputController _controller;

  public ToolStateView(CadInputController controller)
  {
    _controller = controller;
  }

  public CadToolKind ActiveTool => _controller.CurrentTool;

  public string ActiveCommandName => _controller.CurrentCommandName;

  public bool IsIdleSelectMode => _controller.IsIdleSelectMode;

  public void RequestRefresh()
  {
    _controller.ResetCommand(true, true);
  }
}
