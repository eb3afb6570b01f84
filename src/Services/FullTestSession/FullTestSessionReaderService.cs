using Google.Cloud.Firestore;
using QuadeLia.Services.Firebase;

namespace QuadeLia.Services.FullTestSession;
