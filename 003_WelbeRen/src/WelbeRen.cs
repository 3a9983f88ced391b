/*
 * Declares one void delegate type taking a sender object and GeneratorEventArgs.
 */
namespace WelbeRen
{
    #region Imports

    using Generator;

    #endregion Imports

    #region Class Definitions

    public delegate void                           MessageEventHandler(object sender, GeneratorEventArgs args);

    #endregion
}
