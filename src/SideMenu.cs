/********************************************************************/
/***                           Side Menu                          ***/
/********************************************************************/

/**
 * The side panel with the app's menu; it fades in and out like the other panels.
 */
public class SideMenu : FadePanel
{
}
