/*
 * Plain data holders for import: an abstract base with a name and description, an open mode paired
 * with an untyped parameter, and a handle with a file path.
 */
using Velveren.Interface;

namespace  Velveren.Import
{


    public abstract class Base
    {
        //Имя
        public string Name { get; set; }

        //Описание
        public string Description { get; set; }
    }
    public class OpenParam
    {
        public OpenMode Mode;
        public object Param;
    }
    public class Process
    {
        public long handle;
        public string filePath;
    }
}
