
namespace QuadeLia.Services.FullTestSession;
