using System;
using Mogre;

namespace Ceville.Menu
{
    /// <summary>
    /// A menu font: the name of an Ogre font with the character height and space width the menu
    /// draws it at, in menu pixels.
    /// </summary>
    class FontInfo
    {
        private string name;
        private float charHeight;
        private float spaceWidth;
        private Font font = null;

        public FontInfo(string fontName, float charHeight, float spaceWidth)
        {
            this.name = fontName;
            this.charHeight = charHeight;
            this.spaceWidth = spaceWidth;
        }

        public string Name
        {
            get { return name; }
        }

        public float CharHeight
        {
            get { return charHeight; }
        }

        public float SpaceWidth
        {
            get { return spaceWidth; }
        }

        /// <summary>
        /// Looked up on first use, when the resource groups holding the fonts are surely loaded.
        /// The font is loaded then, so its glyph sizes are known.
        /// </summary>
        public Font Font
        {
            get
            {
                if (font == null)
                {
                    FontPtr fontPtr = (FontPtr)FontManager.Singleton.GetByName(name);
                    fontPtr.Load();
                    font = fontPtr;
                }
                return font;
            }
        }
    }
}
