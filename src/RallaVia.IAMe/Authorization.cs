/*
 * Records an AccessEvaluated event with the user and action, then hands the decision to the IAM's
 * authorizer for that action.
 */
namespace RallaVia.IAMe;

using global::RallaVia.IAM;

internal record Authorization(IAM IAM, IAM.Identity User, string Action): IAM.Authorization(Action)
{
    public override Task Evaluate(IContext o)
    {
      o.Emit<AccessEvaluated>(new AccessEvaluated(User.Name, User.Domain, Action));
      return IAM.Authorize(Action)(o, User);
    }
}
