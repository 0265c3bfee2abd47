using System.Resources;
using System.Threading;
using System.Globalization;

namespace ZalbeVio
{
    public class Language
    {
        private ResourceManager resourceManagerStrings = new ResourceManager("ZalbeVio.ZalbeVio", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Constructor que establece el lenguaje actual
        /// </summary> 
        /// <param name="currentLanguage">Lenguaje actual</param>          
        public Language(string currentLanguage)
        {
            // "DEFAULT" keeps the thread's cultures; any other value must be a valid culture name,
            // or CultureInfo throws.
            if (currentLanguage != "DEFAULT")
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(currentLanguage);
                // The UI culture selects which resources GetString returns, and only on the
                // calling thread.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(currentLanguage);
            }            
        }

        /// <summary>
        /// Obtener el texto asociado al idioma
        /// </summary> 
        /// <param name="key">Key del resource</param>
        /// <returns>Texto asociado</returns>          
        public string GetString(string key)
        {
            // Returns null for a key found in no culture.
            return resourceManagerStrings.GetString(key);
        }
        
    }    

}
