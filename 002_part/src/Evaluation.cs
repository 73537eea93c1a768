/// <summary>
/// Attribute that carries one readonly warning text, fixed when the constructor runs.
/// </summary>
internal class Evaluation : System.Attribute
{
    #region Variables

    internal readonly string Warning;

    #endregion

    #region Constructors

    internal Evaluation(string warning)
    {
        Warning = warning;
    }

    #endregion
}
