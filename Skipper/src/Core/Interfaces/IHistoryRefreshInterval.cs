namespace Skipper.Core.Interfaces;
