/*
 * Builds target connectors: one for a web server below a base URI, or one for an in-process
 * handler given as a type, a factory delegate or a type parameter.
 */
namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  using System;

  public interface IOnPremiseTargetConnectorFactory
  {
    IOnPremiseTargetConnector Create(Uri baseUri, TimeSpan requestTimeout, bool followRedirects);
    IOnPremiseTargetConnector Create(Type handlerType, TimeSpan requestTimeout);
    IOnPremiseTargetConnector Create(Func<IOnPremiseInProcHandler> handlerFactory, TimeSpan requestTimeout);
    IOnPremiseTargetConnector Create<T>(TimeSpan requestTimeout) where T : IOnPremiseInProcHandler, new();
  }
}
