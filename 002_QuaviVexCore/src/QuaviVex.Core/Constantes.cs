/*
 * Lists 27 two-letter codes in one static array shared across the program.
 */
namespace QuaviVex.Core;
public static class Constantes
{
    public static readonly string[] Ufs = {
        "AC","AL","AP","AM","BA","CE","DF","ES","GO","MA","MT","MS",
        "MG","PA","PB","PR","PE","PI","RJ","RN","RS","RO","RR","SC","SP","SE","TO"
    };
}
