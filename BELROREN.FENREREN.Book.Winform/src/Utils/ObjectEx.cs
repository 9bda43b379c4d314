/*
 * Copies source's non-null public property values onto target by reflection; a null keeps target's
 * value, but value-type properties are never null, so 0 or false overwrite too.
 */
namespace BELROREN.FENREREN.Book.Winform.Utils
{
    public static class ObjectEx
    {
        /// <summary>
        /// 把 source 中不为 null 的属性复制到 target 并返回 target
        /// </summary>
        public static T YdmMapTo<T>(T source, T target)
        {
            foreach (var property in typeof(T).GetProperties())
            {
                var value = property.GetValue(source);

                if (value != null && property.CanWrite)
                {
                    property.SetValue(target, value);
                }
            }

            return target;
        }
    }
}
