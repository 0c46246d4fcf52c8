// Brings the toolbar (the div with id UI2534251, placed at top:-22px) down into view at top 0.
var UI2534251_top = -22;

function UI2534251_startTimer()
{
	window.setTimeout(UI2534251_step, 20);
}

function UI2534251_step()
{
	var bar = document.getElementById("UI2534251");
	if (bar == null)
		return;
	UI2534251_top = Math.min(UI2534251_top + 2, 0);
	bar.style.top = UI2534251_top + "px";
	if (UI2534251_top < 0)
		window.setTimeout(UI2534251_step, 20);
}
