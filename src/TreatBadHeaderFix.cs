/// <summary>
/// Empty class: declares no fields, methods or behavior of its own.
/// </summary>
class TreatBadHeaderFix
{
}
