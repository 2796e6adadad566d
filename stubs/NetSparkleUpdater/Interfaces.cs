// Stand-in for the NetSparkleUpdater package, written for this project.
namespace NetSparkleUpdater.Interfaces;

public interface ILogger
{
    void PrintMessage(string message, params object[] arguments);
}

/// <summary>No user interface is offered; the property only takes null.</summary>
public interface IUIFactory
{
}
