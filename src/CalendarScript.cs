/*
 * Draws a month grid into body: a column of week numbers followed by seven day columns, placed by
 * anchors in up to six rows, with header labels ordered by the current culture's first day of
 * week. ReloadCalendar destroys and rebuilds every cell whenever the arrow handlers change the
 * month, and clicking a day raises DateSelected with that date. Dates in highlightDates get the
 * highlight background, and today gets the week-number text color.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CalendarScript : MonoBehaviour
{
    public Text label;
    public RectTransform body;
    public GameObject btnPrefab;

    public Color cellColor;
    public Color highlightColor;
    public Color weekNumColor;
    public Color selectionColor;
    public Text[] header;

    public UnityEvent<DateTime> DateSelected;

    public List<DateTime> highlightDates = new List<DateTime>();

    /// <summary>
    /// Always the first of the shown month, so AddMonths steps between months without day overflow.
    /// </summary>
    private DateTime currentMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);

    // Use this for initialization
    void Start()
    {
        ReloadCalendar();
    }

    // Update is called once per frame
    void Update()
    {

    }

    public void ReloadCalendar()
    {
        // Destroy takes effect at the end of the frame, so old cells still exist while the new
        // ones are added.
        foreach (Transform child in body)
        {
            Destroy(child.gameObject);
        }

        label.text = string.Format("{0:MMMM} {0:yyyy}", currentMonth);

        // Use current culture's info to determine calendar specifics
        var cInfo = System.Globalization.DateTimeFormatInfo.CurrentInfo;
        var cal = cInfo.Calendar;
        var date = new DateTime(currentMonth.Year, currentMonth.Month, 1);
        int currentWeek = 0;

        float dW = 1f / 8f;
        float dH = 1f / 6f;
        int y = 0;


        DateTime now = DateTime.Now.Date;

        // Shifts each weekday by the culture's first day so the header matches the grid: with
        // Monday first, Sunday gives 0-1 = -1, then 6, the last column. Weekend names use
        // weekNumColor.
        foreach (var dayOfWeek in (DayOfWeek[])Enum.GetValues(typeof(DayOfWeek)))
        {
            int index = (int)dayOfWeek - (int)cInfo.FirstDayOfWeek;
            if (index < 0)
                index += 7;
            header[index].text = cInfo.GetAbbreviatedDayName(dayOfWeek);
            if (dayOfWeek == DayOfWeek.Saturday || dayOfWeek == DayOfWeek.Sunday)
                header[index].color = weekNumColor;
            else
                header[index].color = Color.white;
        }

        // Walks each day of the month; a week-number cell goes at the first day and at every day
        // that starts a week, and y advances after the last day of each week.
        while (date.Month == currentMonth.Month)
        {
            int w = cal.GetWeekOfYear(date, cInfo.CalendarWeekRule, cInfo.FirstDayOfWeek);
            if (currentWeek == 0 || date.DayOfWeek == cInfo.FirstDayOfWeek)
            {
                currentWeek = w;
                loadCell(0, y, dW, dH, w.ToString(), new Color(0, 0, 0, 0), weekNumColor);
            }
            // Same shift as the header; the 1 added in loadCell skips the week-number column.
            int x = (int)date.DayOfWeek - (int)cInfo.FirstDayOfWeek;
            if (x < 0)
                x += 7;

            // Copied into a local so each listener captures its own day rather than the loop's
            // changing date.
            var day = new DateTime(date.Year, date.Month, date.Day);
            // Contains compares exact DateTime values, so a highlight entry with a time other than
            // midnight does not match.
            var btn = loadCell(1 + x, y, dW, dH, date.Day.ToString(),(highlightDates.Contains(date) ? highlightColor : cellColor), date == now ? weekNumColor : Color.white);
            btn.onClick.AddListener(() => { OnDaySelected(day); });

            date = date.AddDays(1);
            if (date.DayOfWeek == cInfo.FirstDayOfWeek)
                y++;
        }
    }

    /// <summary>
    /// Column x spans x/8 to (x+1)/8 and row y spans 1-(y+1)/6 to 1-y/6, counted from the top; x=1,
    /// y=0 covers 0.125 to 0.25 wide and about 0.833 to 1 high. The image stays white so the
    /// ColorBlock tint alone gives each state's color.
    /// </summary>
    private Button loadCell(int indexX, int indexY, float dW, float dH, string text, Color backColor, Color textColor)
    {

        var cell = Instantiate(btnPrefab, body);
        var cellBtn = cell.GetComponent<Button>();
        var rTransform = cellBtn.GetComponent<RectTransform>();
        rTransform.anchorMin = new Vector2(indexX * dW, 1.0f - indexY * dH - dH);
        rTransform.anchorMax = new Vector2(indexX * dW + dW, 1.0f - indexY * dH);
        cellBtn.GetComponentInChildren<Text>().text = text;
        cellBtn.GetComponentInChildren<Text>().color = textColor;
        cellBtn.GetComponent<Image>().color = Color.white;
        var colorBlock = new ColorBlock();
        colorBlock.normalColor = backColor;
        colorBlock.selectedColor = selectionColor;
        colorBlock.colorMultiplier = 1;
        colorBlock.fadeDuration = 0.1f;
        colorBlock.highlightedColor = backColor;
        colorBlock.disabledColor = backColor;
        colorBlock.pressedColor = selectionColor;
        cellBtn.colors = colorBlock;
        return cellBtn;
    }

    public void OnClick_Left()
    {
        currentMonth = currentMonth.AddMonths(-1);
        ReloadCalendar();
    }

    public void OnClick_Right()
    {
        currentMonth = currentMonth.AddMonths(1);
        ReloadCalendar();
    }

    public void OnDaySelected(DateTime date)
    {
        DateSelected.Invoke(date);
        Debug.Log(date.ToShortDateString());
    }
}
