namespace RallaVia.IAMe;

using global::RallaVia.IAM;
using global::RallaVia.IAM.CoreBackend;

internal partial record Authentication
{
}
