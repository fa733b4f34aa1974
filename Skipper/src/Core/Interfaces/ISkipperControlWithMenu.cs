/*
 * A Skipper control that also supplies its own layout menu commands.
 */
using System.Collections.Generic;
using Skipper.Core.Models;

namespace Skipper.Core.Interfaces;

public interface ISkipperControlWithMenu : ISkipperControl
{
    IEnumerable<SkipperLayoutCommand> GetCommands();
}
