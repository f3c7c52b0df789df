using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using WAFdbComponents;
using System.IO;
using System.Web;
using System.Globalization;

namespace Dradelor.CloudPAT.Utils.Localization
{
    /// <summary>
    /// Translates XML attributes and plain strings using one per-language file, cached in this
    /// instance until a different language is asked for.
    /// </summary>
    public class ResourceModifier: IResourceModifier
    {

        #region Internal
        
        //We use these to cache resources after language change:
        private string _loadedLanguage = null;
        /// <summary>
        /// Holds two kinds of keys per entry, the lowercased id and the lowercased value, each
        /// prefixed with "module|" when the entry is module-specific.
        /// </summary>
        private Dictionary<string, string> _resources = null;
            
        //This member used internaly for Logging only:
        private srvProfile _profile = null;

        //This member used internaly by Culture property:
        private System.Globalization.CultureInfo _culture = null;

        /// <summary>
        /// When set, LocalizeString looks only for keys prefixed with this module, so a string with
        /// no module-specific entry is not translated.
        /// </summary>
        private string currentModule = null;

        /// <summary>
        /// Constructor calles when no information needed. 
        /// Used when popup dbFind is displaying and there is no currentModule to know.
        /// </summary>
        public ResourceModifier()
        {
            currentModule = null;
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        public ResourceModifier(string module)
        {
            currentModule = module;
            Log("<!-- A new ResourceModificator created -->");
        }

        /// <summary>
        /// Constructor used by internal resource modifier object that cached in moduleRun.
        /// Used for logging only.
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="module"></param>
        public ResourceModifier(srvProfile profile, string module)
        {
            currentModule = module;
            _profile = profile;
            Log("<!-- A new ResourceModificator created -->");
        }

        private void Log(string text)
        {
            // Missing-resource entries are appended as XML fragments, one per line, so a language
            // file entry can be copied from this log.
            // A log that cannot be written (no folder, or another request writing) is skipped.
            try
            {
                System.IO.File.AppendAllText("C:\\Temp\\cp-missing-resources.xml", text + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }
        #endregion Internal

        /// <summary>
        /// Culture should be used to modify resers, referansers and files 
        /// in order tomake them display with speciffic clture as viewstate variable.
        /// </summary>
        public System.Globalization.CultureInfo Culture
        {
            get
            {
                if (_culture == null)
                {
                    var profile = getProfile();
                    // Cached on first use; a later change of the profile's language does not
                    // change this culture. The default language takes the invariant culture.
                    _culture = IsDefaultLanguage(profile?.Language) ? System.Globalization.CultureInfo.InvariantCulture : new System.Globalization.CultureInfo(profile.Language);
                }
                return _culture;
            }
        }

        #region IResoarceModifier

        /// <summary>
        /// Applies resources to given resers' xml.
        /// Used by WAF xml generation code
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <param name="language"></param>
        /// <returns></returns>
        public XmlDocument Apply(XmlDocument xmlDocument, string language)
        {
            if (xmlDocument == null)
                return null;

            XmlDocument xmlClone = null;
            try
            {
                // Work is done on a clone so the caller's document keeps its original text.
                xmlClone = (XmlDocument)xmlDocument.Clone();
                //First - load resources for the required language:
                if (!LoadResources(language))
                    return xmlClone;

                // Any exception leaves the clone partly translated and it is still returned, not
                // null.
                ApplyResources(xmlClone);
            }
            catch (Exception)
            {
            }

            return xmlClone;
        }

        /// <summary>
        /// Applies resources to the given xml node and its children.
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="profile"></param>
        public void Apply(XmlNode xml, srvProfile profile)
        {
            try
            {
                if (xml == null)
                    return;

                // A default language, or a file that cannot be loaded, leaves the node untouched.
                if (!LoadResources(profile.Language))
                    return;

                ApplyResources(xml);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies resources to XML changing module-level resources.
        /// Used for webparts.
        /// </summary>
        /// <param name="xml">xml nodes to apply</param>
        /// <param name="profile">profile with the required language</param>
        public void Apply(XmlNodeList xml, srvProfile profile)
        {
            try
            {
                if (xml == null)
                    return;

                if (!LoadResources(profile.Language))
                    return;

                foreach (XmlNode xmlNode in xml)
                {
                    ApplyResources(xmlNode);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies resources to text 
        /// </summary>
        /// <param name="text">text to be localized</param>
        /// <param name="resourceId">Resource id of the string, optiomal</param>
        /// <param name="profile">Used for dbFind only, when we fill for changing language without page refresh</param>
        /// <returns></returns>
        public string LocalizeString(string text, string resourceId = null, srvProfile profile= null)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            //Used for dbFinds to overlay profiles;
            if( profile != null)
                this._profile = profile;
            // With no profile passed and none set by the constructor the default language is used.
            var lang = getProfile()?.Language;

            if (IsDefaultLanguage(lang))
                return text;

            //First - load resources for the required language:
            if (!LoadResources(lang))
                return text;

            // A resource id takes priority over the text itself. Both are lowercased to match the
            // lowercased keys built by LoadResources.
            string hashKey = resourceId == null? text.ToLower() : resourceId.ToLower();

            //By default we do not separate between the same strings in different modules
            string hashKeyWithModule = hashKey;

            //If we have currentModule, we use it in hashing key to separete strings in different modules
            if (currentModule != null)
                hashKeyWithModule = currentModule + "|" + hashKeyWithModule;

            //If module-specific resource exists - return it
            if (_resources.ContainsKey(hashKeyWithModule))
            {
                // Keys made from translated values are in the same dictionary, so text that is
                // already translated maps to itself.
                return _resources[hashKeyWithModule];
            }

            // Text is not escaped here, unlike in SetResource, so quotes or angle brackets in it
            // produce an invalid log line.
            Log("<resource id=\"" + hashKey + "\" value=\"*" + text + "*\" module=\"" + currentModule + "\"/>");
            return text;
        }

        #endregion IResourceModifier

        #region Private Functions

        /// <summary>
        /// Shortcut to get current profile.
        /// </summary>
        /// <returns>Current profile</returns>
        private srvProfile getProfile()
        {
            return _profile;
        }

        /// <summary>
        /// Returns true if defrault language is English.
        /// In this case resource loading is not needed.
        /// </summary>
        /// <param name="language">Language to check</param>
        /// <returns>True if recuested language is default, false otherwise</returns>
        private bool IsDefaultLanguage(string language)
        {
            //If there is no language - it means there is no need 
            //to synchronize viewstate's language with real language of output.
            if (String.IsNullOrEmpty(language))
                return true;

            //Sometimes language set as English instead of default:
            if (String.Compare(language, "English", StringComparison.InvariantCultureIgnoreCase) == 0)
                return true;

            return false;
        }


        /// <summary>
        /// Loads resources for the required language and saves them in a dictionary.
        /// Used to avoid reloading resource file per each control to resource.
        /// IMPORTANT: 
        /// We use string keys instead of string direct comparisons due to reason sugeested in this post:
        /// http://stackoverflow.com/questions/987871/fastest-way-to-handle-string-comparison-for-2-of-3-common-types
        /// </summary>
        /// <param name="requiredLanguage">Required language to LocalizeString to</param>
        /// <returns>True if resources were successfully loaded, false otherwise</returns>
        private bool LoadResources(string requiredLanguage)
        {
            // Returning false for the default language makes every caller leave its text as it is.
            if (IsDefaultLanguage(requiredLanguage))
                return false;

            // Comparison ignores case, so switching only the case of the language name does not
            // reload the file.
            if (String.Compare(_loadedLanguage, requiredLanguage, StringComparison.InvariantCultureIgnoreCase) == 0
                && _resources != null)
            {
                return true;
            }

            //1. Check that we were able to find active http request and application path within it:
            string appPath = WafHttpRequest.GetCurrentHttpRequest().PhysicalApplicationPath;
            // The files are found through the current HTTP request, so this cannot load outside a
            // request.
            if (string.IsNullOrEmpty(appPath))
                return false;

            //2. Build path of dir with languages:
            string dirPath = Path.Combine(appPath, "xml\\Languages");

            //3. Check that language file with this language is there.
            string filePath = dirPath + "\\" + requiredLanguage + ".xml";
            if (!File.Exists(filePath))
                return false;

            //4. Get content of the file. If no content - return.
            string fileContent = File.ReadAllText(filePath);
            if (string.IsNullOrEmpty(fileContent))
                return false;

            // The old dictionary is replaced before parsing, so no language counts as loaded until
            // the new one is.
            _loadedLanguage = null;
            _resources = new Dictionary<string, string>();
            IEnumerable<XElement> elements = XElement.Parse(fileContent).Elements();
            foreach (var element in elements)
            {
                // Every element needs "id" and "value" attributes; if either is missing this
                // throws and aborts the whole load.
                string hashKey = element.Attribute("id").Value.ToLower();
                string value = element.Attribute("value").Value;

                //If this is restricted to specific module 
                if (element.Attribute("module") != null)
                {
                     //Prefix resource id with module
                    hashKey = element.Attribute("module").Value + "|" + hashKey;                    
                }

                // The first element with a given key wins; later duplicates are ignored.
                if (!_resources.ContainsKey(hashKey))
                {
                    _resources.Add(hashKey, value);
                }
                
                //Add resource keyed by its string value
                //Used for referansers
                hashKey = element.Attribute("module") != null ?
                    element.Attribute("module").Value + "|" + value.ToLower() : 
                    value.ToLower();

                // The value key maps to the value itself, so a string that is already translated,
                // such as a referenser's text, resolves to itself. An id key added earlier under
                // the same text keeps priority.
                if (!_resources.ContainsKey(hashKey))
                {
                    _resources.Add(hashKey, value);
                }
            }

            // An empty file leaves no language loaded, so the next call tries to load it again.
            if (_resources.Count == 0)
                return false;

            _loadedLanguage = requiredLanguage;

            return true;
        }

        /// <summary>
        /// Converts xml attributes that contain label and resourceid to named units that contain required text.
        /// Goes recursively through child nodes.
        /// </summary>
        /// <param name="xml">Xml node to apply resources to</param>
        private void ApplyResources(XmlNode xml)
        {
            if (xml == null)
                return;

            XmlAttributeCollection attributes = xml.Attributes;
            if (attributes != null)
            {
                SetResource(attributes, "LABEL", "LABEL_RESOURCEID");

                SetResource(attributes, "TITLE", "TITLE_RESOURCEID");

                // SEARCHLABEL is passed as its own resource-id attribute, so the current value is
                // always used as the key.
                SetResource(attributes, "SEARCHLABEL", "SEARCHLABEL");

                SetResource(attributes, "DESCRIPTION", "DESCRIPTION_RESOURCEID");
            }
            if (xml.HasChildNodes)
            {
                foreach (XmlNode child in xml.ChildNodes)
                {
                    // Depth-first over all descendants, so nested controls are translated too.
                    ApplyResources(child);
                }
            }
        }

        /// <summary>
        /// Ampersand must be replaced first, otherwise the entities added by the later replacements
        /// would be escaped again.
        /// </summary>
        public static string XmlEscapeAttribute(string unescaped)
        {
            return unescaped
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }
        /// <summary>
        /// Sets the string resource for provided attribute if the original (not localized) attribute value has corresponding string resource.
        /// </summary>
        /// <param name="attributes">Collection of all attributes of the XML tag being parsed</param>
        /// <param name="changingAttributeName">Name of the attribute which original (not localized) value takes part in resource search, which will populate the actual attribute value</param>
        /// <param name="resourceIdAttributeName">Name of the attribute which could contain the Id of the required resource if any specific one is looked for</param>
        private void SetResource(XmlAttributeCollection attributes, string changingAttributeName, string resourceIdAttributeName)
        {
            if (attributes == null ||
                String.IsNullOrEmpty(changingAttributeName) ||
                String.IsNullOrEmpty(resourceIdAttributeName))
            {
                return;
            }

            if (attributes[changingAttributeName] == null)
            {
                //The XML tag doesn't have the attribute we search resource for. Nothing to be done
                return;
            }

            //Trying to get original value of the attribute:
            string originalValue = attributes[changingAttributeName].Value;

            string hashKey = originalValue;
            if (attributes[resourceIdAttributeName] != null)
            {
                //The tag also has the resourceid attribute that could tell us which resource we're interested in,
                //so let's use its value as the search key
                hashKey = attributes[resourceIdAttributeName].Value;
            }
            
            //Empty resource ids are skipped.
            if (string.IsNullOrWhiteSpace(hashKey) || hashKey.Trim() == "&nbsp;")
            {
                return;
            }
            // Keys are lowercased to match LoadResources. A module prefix is never added here, so
            // only module-independent keys match.
            hashKey = hashKey.ToLower();

            // Assumes _resources was loaded; all callers call LoadResources first and stop if it
            // fails.
            if (_resources.ContainsKey(hashKey))
            {
                //We found a suitable string resource for the provided XML tag. 
                //Replacing the original value with localized one
                string translatedValue = _resources[hashKey];
                attributes[changingAttributeName].Value = translatedValue;
            }
            else 
            {
                //We have the "title" or "label" value but no resource for it in the current culture,
                //so let's log the missing resource:
                if (!string.IsNullOrWhiteSpace(attributes[changingAttributeName].Value) && attributes[changingAttributeName].Value != "&nbsp;")
                {
                    // Module is written unescaped; only id and value are escaped.
                    if (string.IsNullOrWhiteSpace(currentModule))
                        Log("<resource id=\"" + XmlEscapeAttribute(hashKey) +
                            "\" value=\"*" + XmlEscapeAttribute(attributes[changingAttributeName].Value) + "*\" />");
                    else
                        Log("<resource id=\"" + XmlEscapeAttribute(hashKey) +
                            "\" value=\"*" + XmlEscapeAttribute(attributes[changingAttributeName].Value) + "*\" module=\"" + currentModule + "\"/>");
                }
            }
        }
        #endregion
    }
}
