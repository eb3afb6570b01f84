namespace QuadeLia.Views.UserProgress
{
}
