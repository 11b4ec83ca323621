/*
 * Publishes a model file and an optional thumbnail to S3 storage, working against the REST
 * endpoints configured in SettingsServices. GetModelId posts model metadata with the partner and
 * user tokens. The server answers with a model id, the storage region, the bucket, credentials and
 * the target paths. UploadFilesS3 sends the files to those paths through S3UploadForm, then
 * reports their paths and byte counts through ModelUploaded. The second UploadFilesS3 overload
 * skips GetModelId and builds its own object keys from a model id it is given. Every HTTP call
 * blocks on its task, and both UploadFilesS3 methods report their outcome to the user through
 * message boxes.
 */
using Fendelor.AWS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Dynamic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;

namespace Fendelor.Plugin.Services {
    public class ModelServices {
        /// <summary>
        /// Result of the files_uploaded call: a success flag plus the server's message, which
        /// UploadFilesS3 may rewrite into user-facing text before showing it.
        /// </summary>
        public class SuccessFeedback {
            public bool success;
            public string message;

            public SuccessFeedback(bool success, string message) {
                this.success = success;
                this.message = message;
            }
        }

        /// <summary>
        /// Holds what GetModelId reads from the new_model response: the assigned model id, the
        /// upload credentials and location, and the object keys for the model and thumbnail.
        /// GetModelId always leaves successFeedback null.
        /// </summary>
        public class ModelBucketAccess {
            public string modelId;
            public string s3Region;
            public string s3Bucket;
            public string s3Key;
            public string s3Secret;
            public string s3Token;
            public string s3Expires;
            public string modelPath;
            public string thumbPath;
            public SuccessFeedback successFeedback;

            public ModelBucketAccess(string modelId, string s3Region, string s3Bucket, string s3Key, string s3Secret, string s3Token, string s3Expires, string modelPath, string thumbPath, SuccessFeedback successFeedback) {
                this.modelId = modelId;
                this.s3Region = s3Region;
                this.s3Bucket = s3Bucket;
                this.s3Key = s3Key;
                this.s3Secret = s3Secret;
                this.s3Token = s3Token;
                this.s3Expires = s3Expires;
                this.modelPath = modelPath;
                this.thumbPath = thumbPath;
                this.successFeedback = successFeedback;
            }
        }

        /// <summary>
        /// Registers a new model with the server and returns where and how to upload it.
        /// SettingsServices.currentUser.token must already be set, because it is read through
        /// dynamic binding when the payload is built.
        /// </summary>
        public static ModelBucketAccess GetModelId(string modelFilename, string thumbFilename, string modelName, string appName, string appVersion, string appLanguage) {
            var urlBase = SettingsServices.urlBase + "new_model";
            dynamic data = new {
                token = SettingsServices.partner_token,
                model_filename = modelFilename,
                thumb_filename = thumbFilename,
                model_title = modelName,
                software_type = appName,
                software_version = appVersion,
                software_language = appLanguage,
                plugin_version = SettingsServices.plugin_version,
                user = SettingsServices.currentUser.token
            };

            string json = JsonConvert.SerializeObject(data);
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
            // .Result blocks the calling thread until the POST completes, so a network failure
            // surfaces as an AggregateException rather than as an error status.
            HttpResponseMessage response = SettingsServices.AugeClient.PostAsync(urlBase, content).Result;
            if (response.IsSuccessStatusCode) {
              JObject obj = JObject.Parse(response.Content.ReadAsStringAsync().Result);
              // Every field is required: a key missing from the response makes the JObject indexer
              // return null, and ToString then throws NullReferenceException.
              return new ModelBucketAccess(modelId: obj["model_id"].ToString(),
                                           s3Region: obj["s3_region"].ToString(),
                                           s3Bucket: obj["s3_bucket"].ToString(),
                                           s3Key: obj["s3_key"].ToString(),
                                           s3Secret: obj["s3_secret"].ToString(),
                                           s3Token: obj["s3_token"].ToString(),
                                           s3Expires: obj["s3_expires"].ToString(),
                                           modelPath: obj["model_path"].ToString(),
                                           thumbPath: obj["thumb_path"].ToString(),
                                           successFeedback: null);
            } else {
                // A non-success status yields null, and UploadFilesS3 reads fields from its
                // argument without a null check, so callers must test the result first.
                MessageBox.Show("Error to create model and access");
                return null;
            }
        }

        /// <summary>
        /// Tells the server that the uploads finished, sending the object keys and byte counts. The
        /// status code is not checked, so a non-JSON error body makes JObject.Parse throw. A body
        /// without success_feedback throws on the indexer or the casts.
        /// </summary>
        public static SuccessFeedback ModelUploaded(string modelPath, string modelId, int modelFilesize, string thumbPath, int thumbFilesize) {
            var urlBase = SettingsServices.urlBase + "files_uploaded";
            dynamic data = new {
                user = SettingsServices.currentUser.token,
                model_path = modelPath,
                model_id = modelId,
                model_filesize = modelFilesize,
                thumb_path = thumbPath,
                thumb_filesize = thumbFilesize
            };

            string json = JsonConvert.SerializeObject(data);
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
            Console.WriteLine(content);
            HttpResponseMessage response = SettingsServices.AugeClient.PostAsync(urlBase, content).Result;
            JObject obj = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            bool success = (bool)obj["success_feedback"]["success"];
            string message = (string)obj["success_feedback"]["message"];

            return new SuccessFeedback(success, message);
        }

        /// <summary>
        /// Uploads the model to modelPath and, when an image path is given, the image to thumbPath
        /// with its extension forced to png. For example, thumbPath models/7/t.jpg becomes
        /// models/7/t.png. Without an image, ModelUploaded receives an empty thumbnail path and
        /// size 0.
        /// </summary>
        public static void UploadFilesS3(ModelBucketAccess modelBucketAccess, string IFCcompleteFilePath, string imgCompleteFilePath) {
            string modelId = modelBucketAccess.modelId;
            string s3Region = modelBucketAccess.s3Region;
            string s3Bucket = modelBucketAccess.s3Bucket;
            string s3Key = modelBucketAccess.s3Key;
            string s3Secret = modelBucketAccess.s3Secret;
            string s3Token = modelBucketAccess.s3Token;
            string modelPath = modelBucketAccess.modelPath;
            string thumbPath = modelBucketAccess.thumbPath;

            S3UploadForm formIFC = new S3UploadForm(IFCcompleteFilePath, modelPath, s3Region, s3Bucket, s3Key, s3Secret, s3Token);
            UploadResponse uploadIFC = formIFC.upload();
            // The server is told the byte count reported by the upload, not the local file length.
            int fileSizeIFC = (int)uploadIFC.TotalBytes;

            string thumbFilename = string.Empty;
            int thumbFileSize = 0;
            if (imgCompleteFilePath != null && !string.IsNullOrEmpty(imgCompleteFilePath)) {
                thumbFilename = Path.ChangeExtension(thumbPath, "png");

                S3UploadForm formImg = new S3UploadForm(imgCompleteFilePath, thumbFilename, s3Region, s3Bucket, s3Key, s3Secret, s3Token);
                UploadResponse uploadImg = formImg.upload();
                thumbFileSize = (int)uploadImg.TotalBytes;
            }

            // Retries once when the success flag is false; exceptions are not retried and escape
            // to the caller.
            SuccessFeedback successFeedback = ModelUploaded(modelPath, modelId, fileSizeIFC, thumbFilename, thumbFileSize);
            if (!successFeedback.success) {
                successFeedback = ModelUploaded(modelPath, modelId, fileSizeIFC, thumbFilename, thumbFileSize);
            }
            if (successFeedback.success) {
                MessageBox.Show("Your project was successfully uploaded!\nYou’ll receive an e-mail as soon as its available for viewing.\nLarger projects may take a while to process.", "Fendelor");
                return;
            }
            // Only these two server codes are translated into readable text; any other message is
            // shown exactly as the server sent it.
            if (successFeedback.message.Equals("uploaded_file_not_found")) {
                successFeedback.message = "Upload Error: Something went wrong when uploading your file. Please try again.";
            } else if (successFeedback.message.Equals("wrong_user_token")) {
                successFeedback.message = "The login is not the same, please make login again and resend.";
            }
            MessageBox.Show(successFeedback.message, "Fendelor");
        }

        /// <summary>
        /// Uploads with a fixed region, bucket and credentials instead of ones issued by
        /// GetModelId, deriving the object keys itself. When apagarAposUpload is true, it deletes
        /// the local model file and the folder named like that file without its extension, whether
        /// the upload succeeds or throws.
        /// </summary>
        public static void UploadFilesS3(string modelId, string IFCcompleteFileName, string IFCcompleteFilePath, string imgCompleteFilePath, bool apagarAposUpload) {
            try {
                string s3Region = "us-east-1";
                string s3Bucket = "upload.example";
                string s3Key = "S3_ACCESS_KEY_PLACEHOLDER";
                string s3Secret = "S3_SECRET_PLACEHOLDER";
                string s3Token = "S3_TOKEN_PLACEHOLDER";
                // The key is the GetKeyDate prefix, the model id, a slash and the file name; for
                // example, model id 42 and file a.ifc give the prefix followed by 42/a.ifc.
                string IFCkeyServer = Utilities.GetKeyDate() + modelId + "/" + IFCcompleteFileName;

                S3UploadForm formIFC = new S3UploadForm(IFCcompleteFilePath, IFCkeyServer, s3Region, s3Bucket, s3Key, s3Secret, s3Token);
                UploadResponse uploadIFC = formIFC.upload();
                int fileSizeIFC = (int)uploadIFC.TotalBytes;


                // The image key is the model key with its extension replaced, for example the
                // prefix followed by 42/a.png, so both objects share one folder. Unlike in the
                // other overload, the image upload here is not optional.
                string imgKeyServer = Path.ChangeExtension(IFCkeyServer, "png");

                S3UploadForm formImg = new S3UploadForm(imgCompleteFilePath, imgKeyServer, s3Region, s3Bucket, s3Key, s3Secret, s3Token);
                UploadResponse uploadImg = formImg.upload();
                int fileSizeImg = (int)uploadImg.TotalBytes;

                SuccessFeedback successFeedback = ModelUploaded(IFCkeyServer, modelId, fileSizeIFC, imgKeyServer, fileSizeImg);
                if (!successFeedback.success) {
                    successFeedback = ModelUploaded(IFCkeyServer, modelId, fileSizeIFC, imgKeyServer, fileSizeImg);
                }
                if (successFeedback.success) {
                    MessageBox.Show("Project uploaded successful!\nYou’ll receive an e-mail as soon as its available for viewing.\nLarger projects may take a while to process.", "Fendelor");
                } else {
                    MessageBox.Show(successFeedback.message, "Fendelor");
                }

                if (apagarAposUpload) {
                    Utilities.DeleteFiles(IFCcompleteFilePath);
                    // ChangeExtension with null strips the extension, so C:\out\a.ifc targets the
                    // directory C:\out\a, which is deleted recursively.
                    Directory.Delete(Path.ChangeExtension(IFCcompleteFilePath, null), true);
                }
            } catch (Exception ee) {
                // Any failure, including upload, HTTP or parse errors, is shown to the user only
                // as the raw exception message.
                MessageBox.Show(ee.Message);
                if (apagarAposUpload) {
                    Utilities.DeleteFiles(IFCcompleteFilePath);
                    Directory.Delete(Path.ChangeExtension(IFCcompleteFilePath, null), true);
                }
            }
        }
    }
}
