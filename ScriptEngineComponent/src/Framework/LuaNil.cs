namespace Framework
{
    /// <summary>
    /// Stands for a script null or undefined inside a LuaTable and as a callback result.
    /// </summary>
    public class LuaNil
    {
        public static readonly LuaNil Instance = new LuaNil();

        public override string ToString()
        {
            return "nil";
        }
    }
}
