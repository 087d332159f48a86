/*
 * Asset data with an icon, a title, sections of heading, text and link fields, and a layout flag.
 */
using System;
using UnityEngine;

public class Readme : ScriptableObject
{
    #pragma warning disable 414
    public Texture2D icon;
    public string title;
    public Section[] sections;
    public bool loadedLayout;
    #pragma warning restore 414

    [Serializable]
    public class Section
    {
        public string heading, text, linkText, url;
    }
}
