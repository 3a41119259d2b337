namespace TelraRo.Core.Engine;

public enum LogLevel { Trace, Information, Important }

// A HUD item whose size the user can change.
public interface IScaled
{
    double Scale { get; set; }
}

// The names are the RNG editor's radio button tags.
public enum RngRollOn { Timer, Click }

public enum OutlineStyle { Glow, DualColor, Rainbow }
