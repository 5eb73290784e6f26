/*
 * Each overload gives the shared logger to a new connector. A base URI gives a web connector, and
 * the other three turn their handler source into a delegate for the in-process connector, so all
 * in-process targets get a fresh handler per request.
 */
namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  using System;

  /// <summary>
  /// Makes the connector of each target that RelayServerConnection registers.
  /// </summary>
  public class OnPremiseTargetConnectorFactory : IOnPremiseTargetConnectorFactory
  {
    private readonly Serilog.ILogger _logger;

    public OnPremiseTargetConnectorFactory(Serilog.ILogger logger)
    {
      _logger = logger;
    }

    public IOnPremiseTargetConnector Create(Uri baseUri, TimeSpan requestTimeout, bool followRedirects)
    {
      return new OnPremiseWebTargetConnector(baseUri, requestTimeout, followRedirects, _logger);
    }

    public IOnPremiseTargetConnector Create(Type handlerType, TimeSpan requestTimeout)
    {
      // Activator needs a public parameterless constructor, and a type that is not an
      // IOnPremiseInProcHandler fails the cast only when its first request arrives, not at
      // registration.
      return new OnPremiseInProcTargetConnector(() => (IOnPremiseInProcHandler)Activator.CreateInstance(handlerType), requestTimeout, _logger);
    }

    public IOnPremiseTargetConnector Create(Func<IOnPremiseInProcHandler> handlerFactory, TimeSpan requestTimeout)
    {
      return new OnPremiseInProcTargetConnector(handlerFactory, requestTimeout, _logger);
    }

    public IOnPremiseTargetConnector Create<T>(TimeSpan requestTimeout)
      where T : IOnPremiseInProcHandler, new()
    {
      return new OnPremiseInProcTargetConnector(() => new T(), requestTimeout, _logger);
    }
  }
}
