/*
 * Turns a binding value holding an image path or address into an ImageSource. The converter
 * parameter serves as the fallback file name. A null value uses the fallback directly, and two
 * bundled button images load by name. An existing local non-http path loads as-is. Anything else
 * is reduced to its file name and looked for first in the documents folder, then in the public
 * documents folder. When nothing is found, or loading throws, the exception is logged and the
 * fallback file is used.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Mitaro3Toolkit;
using System.IO;

namespace One
{
    public class OneImageConverter : IValueConverter
    {
        private IMitaroLogger _mitaroLogger = null;
        /// <summary>
        /// The logger is resolved once per converter instance through DependencyServiceManager, and
        /// only the catch blocks use it.
        /// </summary>
        public OneImageConverter()
        {
            _mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)  
        {
            // A null parameter is replaced, so the parameter.ToString() calls in the fallback
            // paths below cannot throw.
            if (parameter == null)
            {
                parameter = "";
            }
            
            if (value == null)
            {
                return ImageSource.FromFile(parameter.ToString());
            }
            else
            {
                // These two names load without any existence check, so they must be resources the
                // platform can resolve by bare name.
                if (value.ToString() == "add_group.png" || value.ToString() == "add_group_patient.png")
                {
                    return ImageSource.FromFile(value.ToString());
                }
                else
                {
                    // Values starting with "http" skip this branch even if a file with that name
                    // exists. A local path such as /data/a.png that exists loads directly.
                    if (!value.ToString().StartsWith("http") && CommonUtils.FileExists(value.ToString())) 
                    {
                        try                                                                                       
                        {                                                                                                                                   
                            return ImageSource.FromFile(value.ToString());                                                                  
                        }                                                                                         
                        catch (Exception e)                                                                       
                        {                                                                                                                                   
                            this._mitaroLogger.Error(e.Message, e);                                                                    
                        }                                                                                                          
                        // Reached only when FromFile throws for an existing local file. A failed
                        // load falls back to the parameter image instead of trying the documents
                        // folders.
                        return ImageSource.FromFile(parameter.ToString());                            
                    }                         
                    else                                                                                          
                    {                                                                                                                          
                        // Path.GetFileName keeps only the last segment. A remote value ending in
                        // /img/a.png, or a missing local path /old/dir/a.png, both become a.png
                        // and are looked up as a.png in the documents folder.
                        string fileName = Path.Combine(CommonUtils.getDocumentsPath(), Path.GetFileName(value.ToString()));               
                        if (CommonUtils.FileExists(fileName)) 
                        {
                            try                                                                                       
                            {                                                                                                                                   
                                return ImageSource.FromFile(fileName);                                                                                	
                            }                         
                            catch (Exception e)                                                                       
                            {                                                                                                                                   
                                this._mitaroLogger.Error(e.Message, e);                                                                    
                            }                                                                                         
                        }                                                                                             
                        else                                                                                          
                        {

                            // The public documents folder is tried only when the first file does
                            // not exist. If that file exists but fails to load, this lookup is
                            // skipped and the fallback is returned.
                            fileName = Path.Combine(CommonUtils.getPublicDocumentsPath(), Path.GetFileName(value.ToString()));                      
                            if (CommonUtils.FileExists(fileName)) 
                            {
                                try                                                                                       
                                {                                                                                                                                   
                                    return ImageSource.FromFile(fileName);                                                                                	
                                }                         
                                catch (Exception e)                                                                       
                                {                                                                                                                                   
                                    this._mitaroLogger.Error(e.Message, e);                                                                    
                                }                                                                                          
                            }  
                        }                                                                                             
                        // Reached when neither folder holds the file or a load threw.
                        return ImageSource.FromFile(parameter.ToString());                            
                    }                                                                                                            
                }
            }                                                             
        }

        /// <summary>
        /// One-way only: converting back returns the value untouched.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
