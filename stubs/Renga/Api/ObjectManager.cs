// Stand-in for the host API: text objects and their rich text, as the object manager (010) calls them.

namespace Renga
{
    public struct Rect { public double Left; public double Right; public double Bottom; public double Top; }

    public struct FontStyle { public int Bold; public int Italic; public int Underline; }

    public struct RichTextToken
    {
        public string Text;
        public string FontFamily;
        public double FontCapSize;
        public Color FontColor;
        public FontStyle FontStyle;
    }

    public partial interface ITextObject
    {
        IRichTextDocument GetRichTextDocument();
        Rect BoundRect { get; set; }
    }

    public partial interface IRichTextDocument
    {
        int ParagraphCount { get; }
        IRichTextParagraph GetParagraph(int index);
        void AppendParagraph(RichTextToken[] tokens);
    }

    public partial interface IRichTextParagraph
    {
        int TokenCount { get; }
        RichTextToken GetToken(int index);
        void InsertToken(int index, RichTextToken token);
    }
}

namespace Renga
{
    public partial interface IModelView
    {
        /// <summary>Id чертежа, который показывает вид (0 - вид модели)</summary>
        int RepresentedEntityId { get; }
    }

    public partial interface IEntity
    {
        Guid UniqueId { get; }
    }

    public partial interface INewEntityArgs
    {
        Placement2D Placement2D { get; set; }
    }

    public partial interface IProject
    {
        IEntityCollection Drawings2 { get; }
    }
}
